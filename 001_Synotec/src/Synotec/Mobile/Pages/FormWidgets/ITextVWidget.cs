using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages.FormWidgets
{
	/// <summary>
	/// A form field view that answers in a text box.
	/// </summary>
	public interface ITextVWidget
	{
		VTextBox GetAnswerBox();
	}
}
