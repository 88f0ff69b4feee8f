namespace Synotec.Mobile.Presenters.FormWidgets
{
	/// <summary>
	/// A form field waiting for another screen or app to hand back its answer.
	/// </summary>
	public interface IGetsExternalData
	{
		bool IsWaitingForData { get; set; }
	}
}
