namespace Synotec.Mobile.Presenters.Widgets
{
	/// <summary>
	/// Marks a presenter of a part of a page.
	/// </summary>
	public interface IWidgetPresenter
	{
	}
}
