using NRosa.Core.Model;

namespace NRosa.Formmanager.View
{
    /// <summary>
    /// A widget showing one question; its prompt passes on the state changes of the question's
    /// node (see FormEntryPrompt.Register).
    /// </summary>
    public interface IQuestionWidget
    {
        void RefreshWidget(FormElementStateChange changeFlag);
    }
}
