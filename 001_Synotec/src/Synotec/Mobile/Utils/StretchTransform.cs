namespace Synotec.Mobile.Utils
{
	/// <summary>
	/// Main direction of a stretch gesture.
	/// </summary>
	public enum StretchTransform
	{
		Horizontal,
		Vertical,
		Diagonal
	}
}
