/*
 * Tracks a dialog's requested visibility in IsShowing and forwards show and dismiss to the native
 * implementation on the UI thread only once attached. A Show requested before attachment is
 * replayed by OnAssignHost when the dialog first becomes attached. InvokeNative checks the UI
 * thread and returns false without invoking anything. OptionSelectedResult pairs a chosen dialog
 * option with entered text.
 */
using Synotec.Common.Utils;

namespace Synotec.Mobile.UI
{
  public abstract class VDialog : VVisualElement
  {
    public bool IsShowing { get; protected set; }
    protected override bool IgnoreNativeCalls => true;
    public string Message { get; set; }
    public bool IsWarning { get; set; }

    protected abstract bool ShowNative();
    protected abstract void DismissNative();
  
    public override bool InvokeNative(object[] parameters, string methodName)
    {
      VUtils.EnsureOnUiThread();
      return false;
    }

    protected void OnAssignHost()
    {
      var wasNotAttached = !IsAttached;
      IsAttached = true;

      if (IsShowing && wasNotAttached)
        Show();
    }

    public virtual void Show()
    {
      IsShowing = true;
      if (!IsAttached)
        return;

      RootLayout?.Context?.QueueOnUiThread(() => ShowNative());
    }

    public virtual void Dismiss()
    {
      IsShowing = false;
      if (!IsAttached)
        return;

      RootLayout?.Context?.QueueOnUiThread(() => DismissNative());
    }
  }

  public class OptionSelectedResult
  {
    public DialogOption? Option { get; set; }
    public string Input { get; set; }

    public OptionSelectedResult()
    {
    }

    public OptionSelectedResult(DialogOption? option, string input) : this()
    {
      Option = option;
      Input = input;
    }
  }
}
