namespace Synotec.Mobile.Presenters
{
	/// <summary>
	/// A presenter of a designed screen, which can reload itself when its data changes.
	/// </summary>
	public interface IScreenPresenter
	{
		void Reload(bool callerIsBackground, bool force = false);
	}
}
