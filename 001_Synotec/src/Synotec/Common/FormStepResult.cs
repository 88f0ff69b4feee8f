using ServiceStack.Text;

namespace Synotec.Common
{
    /// <summary>
    /// The result of a workflow step: the button chosen on the step, the step that follows, and
    /// who completed it when (ServerTicks, set by the server).
    /// </summary>
    public class FormStepResult
    {
        public string StepName { get; set; }

        public string Result { get; set; }

        public string NextStep { get; set; }

        public string UserEmail { get; set; }

        public string UserFirstName { get; set; }

        public string UserLastName { get; set; }

        public long ServerTicks { get; set; }

        /// <summary>
        /// The JSV text stored as the entry's ResultJsv.
        /// </summary>
        public string SerializeToString()
        {
            return TypeSerializer.SerializeToString(this);
        }
    }
}
