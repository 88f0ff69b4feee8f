namespace Synotec.Mobile.Presenters.FormWidgets
{
	/// <summary>
	/// A form field whose answer is a file, as the capture, crop and sketch screens see it.
	/// </summary>
	public interface IBinaryWidgetPR : IGetsExternalData
	{
		FormPR Parent { get; }
		bool HasCropped { get; set; }
		bool IncludeGeo { get; }
		string GetTitle();
		void SetBinaryData(string result);
	}
}
