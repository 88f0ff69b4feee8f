namespace Synotec.Mobile.Utils
{
	/// <summary>
	/// Rotation of the device from its natural position. Portrait is another name for Rotation0.
	/// </summary>
	public enum DeviceOrientation
	{
		Rotation0,
		Portrait = Rotation0,
		Rotation90,
		Rotation180,
		Rotation270
	}
}
