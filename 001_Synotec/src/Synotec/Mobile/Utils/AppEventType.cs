namespace Synotec.Mobile.Utils
{
	/// <summary>
	/// Kind of an event the app recorder captures.
	/// </summary>
	public enum AppEventType
	{
		System,
		User,
		UserLogin,
		DeviceInfo,
		NewPresenter,
		CurrentPresenterMethodCall,
		HotDataCall,
		GeoCapture,
		UIControlState,
		StateDump
	}
}
