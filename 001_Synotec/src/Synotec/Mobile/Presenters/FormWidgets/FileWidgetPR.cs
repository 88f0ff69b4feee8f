/*
 * Handles a file-upload question whose answer is a file name that refers either to a local file or
 * to a URL. Files come from the external file picker or are downloaded from a URL on the parent's
 * background worker into a temporary capture path. SetBinaryData checks the file's extension
 * against the question's limitFileTypes list and checks its size before storing anything. Viewing
 * a URL answer downloads it first and then opens the local copy. Viewing a local answer opens it
 * directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.UI;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages.FormWidgets;
using ServiceStack;
using AppView = Synotec.Mobile.Abstraction.AppView;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class FileWidgetPR : BinaryWidgetPR<FileVWidget>
	{
		/// <summary>
		/// Limits apply only when the attribute exists and is non-empty, even though
		/// AcceptableFileTypes returns its split value whenever the attribute exists.
		/// </summary>
		public bool DoesLimitFileTypes => Model.FormElement.Attributes.ContainsKey("limitFileTypes") && HasValue(Model.FormElement.Attributes["limitFileTypes"]);
        public string[] AcceptableFileTypes
        {
            get
            {
                if (Model.FormElement.Attributes.ContainsKey("limitFileTypes"))
                {
	                // Only the whole attribute is trimmed before splitting. Entries must match
	                // Path.GetExtension, dot included, so ".pdf" matches "report.PDF" under the
	                // case-insensitive compare.
	                return Model.FormElement.Attributes["limitFileTypes"].Trim().Split(',');
                }

                return new string[0];
            }
        }

        public FileWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
            _isModelEnabled = true;

            MaxFileSizeMB = 25;
		}

		protected override void InitialiseView()
		{
			base.InitialiseView();

			VView.ChooseBtn.Set(visibleFn: v => !ForceCapture && !CanClear && !Model.IsReadOnly, enabledFn: v => !Model.IsReadOnly, size: ButtonSize, tapped: ChooseTapped);
			VView.ViewBtn.Set(visibleFn: v => HasValue(_binaryName), enabledFn: v => true, size: ButtonSize, tapped: ViewTapped);
		}

		public override void SetBinaryData(string result)
		{
			// A rejected type or size shows an alert and returns before the base call, so the
			// previous answer is kept.
			if (DoesLimitFileTypes)
			{
				var resultFileExt = Path.GetExtension(result);
				if (!AcceptableFileTypes.Contains(resultFileExt, StringComparer.OrdinalIgnoreCase))
				{
					Parent.ShowAlert($"The {resultFileExt} file type is not allowed.");
					return;
				}
			}

            var isFileTooLarge = IsFileTooLarge(result);
            if (isFileTooLarge.Failed)
            {
                Parent.ShowAlert(isFileTooLarge.Message.ToString());
                return;
            }
			base.SetBinaryData(result);
		}

		public override IAnswerData GetAnswer()
		{
			// A name is returned only when a local file exists at BinaryPath or the name itself is
			// a valid URL. Otherwise the answer is null.
			var binaryFileExists = HasValue(BinaryPath) && AppConfig.FileSystem.FileExists(BinaryPath);

			if (HasValue(_binaryName) && (binaryFileExists || IsValidUrl(_binaryName)))
            {
                return new StringData(_binaryName);
			}

			return null;
		}
        
		public override void RefreshWidget(FormElementStateChange changeFlag)
		{
			base.RefreshWidget(changeFlag);
			// The name is reloaded from the model after the base refresh. A changed URL value is
			// saved straight back so the data node holds it as the answer.
			_binaryName = Model.AnswerText;
			if (IsValidUrl(Model.AnswerText) && changeFlag == FormElementStateChange.ValueChanged)
			{
				// Save the updated url value as the datanode answer.
				Parent.SaveAnswer(GetAnswer(), Model.FormIndex, ValidateConstraintsInline);
			}

			VView.UpdateUI();
		}

		public void ChooseTapped()
		{
			// When the question captures from a URL, choosing downloads from the configured target
			// instead of opening the file picker.
			if (CaptureFromUrl)
			{
				FetchAnswerFromTargetUrl();
			}
			else
			{
				IsWaitingForData = true;
				DeleteSourceFile = false;

				AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtFileSelect), result =>
				{
					if (result.Failed)
					{
						IsWaitingForData = false;
						Parent.ShowAlert(VirtualUI.T.FileCouldNotBeRetrieved);
					}
				});
			}
		}

		public void ViewTapped()
		{
            if(string.IsNullOrEmpty(BinaryPath))
			{
                return;
			}

            try
			{
                // A URL path is downloaded and then opened by the call made in
                // FetchAnswerFromTargetUrl's finally block.
                if (IsValidUrl(BinaryPath))
                {
                    FetchAnswerFromTargetUrl(BinaryPath);
                }
                else
                {
                    AppConfig.Navigation.OpenFileOrDownload(BinaryPath, message =>
                    {
                        if (message.HasValue()) Parent.ShowAlert(message);
                    });
                }
            }
			catch (Exception ex)
			{
				AppConfig.Logger.Error("FileWidget.ViewTapped", ex);
				Parent.ShowAlert(VirtualUI.T.ErrorOccurred);
			}
		}

        public void FetchAnswerFromTargetUrl(string targetUrl = null)
        {
            // The method proceeds when the question captures from a URL or when a valid URL is
            // passed in. An empty argument is then replaced with the configured TargetUrl.
            if (!CaptureFromUrl && !IsValidUrl(targetUrl)) //ignore default url when a target url is specified
            {
                return;
            }
            if(!targetUrl.HasValue())
			{
                targetUrl = TargetUrl;
			}

            Parent.SetBusy(true, VirtualUI.T.Downloading);

            // Declared outside the worker so the finally block can tell whether a file was
            // downloaded.
            var tempFile = (string)null;
            Parent.BgWorker.Queue(() =>
            {
                try
                {
                    // The temp path's ".file" placeholder is replaced with the URL's extension.
                    // The extension is taken before data names are substituted into the URL.
                    tempFile = AppConfig.TempFileCapturePath;
                    var ext = Path.GetExtension(targetUrl);
                    if (ext != null)
                        tempFile = tempFile.Replace(".file", ext);

                    // Download the file from the target url
                    targetUrl = Parent?.FormController.FormDef.ReplaceDataNames(targetUrl, Model.FormIndex);
                    using (var httpStream = new WebDownload(30000).OpenRead(new Uri(targetUrl)))
                    {
                        using (var outStream = AppConfig.FileSystem.FileOpen(tempFile, FileMode.Create))
                        {
                            int bytesRead;
                            var bytes = new byte[1 << 20]; // 1MB
                            while ((bytesRead = httpStream.Read(bytes, 0, bytes.Length)) != 0)
                            {
                                outStream.Write(bytes, 0, bytesRead);
                            }
                            outStream.Flush();
                            outStream.Close();
                        }
                    }

                    // A downloaded copy is temporary, so its source is flagged for deletion, as
                    // with a captured recording.
                    DeleteSourceFile = true;
                }
                catch (Exception ex)
                {
                    ex.Data["TargetUrl"] = targetUrl;
                    AppConfig.Logger.Error("FileWidget.FetchAnswerFromUrl", ex);
                    Parent.ShowAlert(VirtualUI.T.FileNotDownloaded);
                    // Resetting the path tells the finally block that nothing was downloaded, so
                    // no answer is set.
                    tempFile = null;
                }
                finally
                {
                    Parent.SetBusy(false);

                    // Set the binary data using the downloaded file. 
                    if (tempFile != null)
                    {
                        SetBinaryData(tempFile);
                        ViewTapped();
                    }
                }
            });
        }
	}
}
