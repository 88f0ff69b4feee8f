using NRosa.Core.Model.Instance;

namespace NRosa.Core.Model
{
    /// <summary>
    /// Observer of state changes, either of an instance node (TreeElement.RegisterStateObserver)
    /// or of a form element (FormElementBase.RegisterStateObserver).
    /// </summary>
    public interface IFormElementStateListener
    {
        void FormElementStateChanged(TreeElement question, FormElementStateChange changeFlag);
        void FormElementStateChanged(FormElementBase question, FormElementStateChange changeFlag);
    }
}
