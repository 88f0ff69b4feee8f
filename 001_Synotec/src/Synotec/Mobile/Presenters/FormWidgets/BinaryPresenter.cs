/*
 * Presenters for form widgets whose answer is a file kept in the form's data directory. The answer
 * is held as a file name in _binaryName. BinaryPath turns that name into a local path, or returns
 * it unchanged when it is a URL. A new file comes in through SetBinaryData, which checks its size,
 * copies it under a time-based name while holding a lock, and then raises answer-changed handling
 * on the background worker. DynamicImageWidgetPR adds fetching of the named file through
 * FileLoader and records loading or not-found state in Icon, which also decides read-only and
 * clear behaviour.
 */
using System;
using System.IO;
using System.Linq;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Workers;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public abstract class BinaryWidgetPR<V> : FormWidgetPresenter<V>, IBinaryWidgetPR, IGetsExternalData where V : BinaryVWidget, new()
    {
        /// <summary>
        /// Megabyte limit applied by IsFileTooLarge before a file is accepted.
        /// </summary>
        public int MaxFileSizeMB { get; protected set; } = 10;

        /// <summary>
        /// Stored file name or URL, starting from the model's answer text; null once cleared or
        /// when no file was set.
        /// </summary>
        protected string _binaryName;
        protected string _backgroundBinaryName;
        /// <summary>
        /// Read only by SetFile, which copies to the gallery when it is true and then resets it on
        /// every call.
        /// </summary>
        protected bool _isCapture;

        public bool HasCropped { get; set; }

        protected BinaryWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
            IsWaitingForData = false;
            DeleteSourceFile = true;
            _binaryName = Model.AnswerText;
            _backgroundBinaryName = Model.MediaFileName;
        }

        public override void Initialise()
        {
            base.Initialise();

            if (VView.ControlLayout != null)
            {
                VView.ControlLayout.CornerRadiusFn = v => ControlRadius();
                // The pattern check guards against the view or layout being gone when the function
                // is evaluated; the layout shows only while some child is visible.
                VView.ControlLayout.VisibleFn = v => VView is {ControlLayout: { }} && VView.ControlLayout.Children.Any(c => c.Visible);
            }

            // Clear button visibility is re-evaluated through CanClear, so subclasses that
            // override CanClear control it.
            VView.ClearBtn.Set(size: VirtualUI.D.IsTablet ? Size.Default : Size.Small, tapped: ClearAnswer, visibleFn: v => CanClear);
        }

        protected virtual bool CanClear => Model != null && !Model.IsReadOnly && !string.IsNullOrEmpty(_binaryName);

        public bool IsWaitingForData { get; set; }
        public bool DeleteSourceFile { get; protected set; }

        /// <summary>
        /// A static field in a generic class exists once per closed type V, so widgets sharing the
        /// same V serialise their SetFile calls on it.
        /// </summary>
        protected static readonly object _binaryLock = new();

        public string BackgroundBinaryPath
        {
            get => Parent != null && !string.IsNullOrEmpty(_backgroundBinaryName)
                ? _binaryName.IsValidUrl()
                    ? _binaryName
                    : Path.Combine(Parent.Model.DataDirectory, _backgroundBinaryName)
                : null;
        }

        public string BinaryPath
        {
            // Non-URL names are passed through ToValidFileName before being joined to the form
            // entry's data directory; null without a parent or a name.
            get => Parent != null && !string.IsNullOrEmpty(_binaryName)
                ? _binaryName.IsValidUrl()
                    ? _binaryName
                    : Path.Combine(Parent.FormEntry.DataDirectory, SharedUtils.ToValidFileName(_binaryName))
                : null;
        }

        /// <summary>
        /// Any non-empty attribute value turns this on, so a value such as "false" still enables
        /// it.
        /// </summary>
        public bool ForceCapture => Model != null
                                    && Model.FormElement.Attributes.ContainsKey("forceCapture")
                                    && !string.IsNullOrEmpty(Model.FormElement.Attributes["forceCapture"]);

        public virtual bool CopyToGallery => Model != null
                                             && Model.FormElement.Attributes.ContainsKey("gallerySave")
                                             && !string.IsNullOrEmpty(Model.FormElement.Attributes["gallerySave"]);

        public bool IncludeGeo
        {
            // An includeGeo attribute on the element itself decides the result, whatever its
            // value; only when it is absent is the parent table or gallery consulted.
            get => Model?.FormElement.Attributes.ContainsKey("includeGeo") ?? false
                ? Model.FormElement.Attributes["includeGeo"].HasValue()
                : Model?.ParentTableOrGallery?.Attributes.ContainsKey("includeGeo") == true
                  && Model.ParentTableOrGallery.Attributes["includeGeo"].HasValue();
        }

        public string TargetUrl
        {
            get
            {
                if (Model.FormElement.Attributes.ContainsKey("targetUrl"))
                    return Model.FormElement.Attributes["targetUrl"];
                return null;
            }
        }

        /// <summary>
        /// True only when the targetUrl attribute exists and is non-empty.
        /// </summary>
        public bool CaptureFromUrl => !string.IsNullOrEmpty(TargetUrl);

        public override void ClearAnswer()
        {
            // The file and name are removed first so that GetAnswer already returns null when the
            // change is handled.
            DeleteBinary();
            HandleAnswerChangedOnBgWorker(updateUI: true, validateConstraintsInline: false, showConstraintMessage: true);
        }

        /// <summary>
        /// Hook run by DeleteBinary just before an existing file is removed.
        /// </summary>
        protected virtual void UpdateBinaryUI()
        {
        }

        protected void DeleteBinary()
        {
            // The path is read before the name is nulled, because BinaryPath is built from the
            // name and would be null afterwards. A failed delete is only logged, and the answer
            // stays cleared.
            var absolutePath = BinaryPath;
            _binaryName = null;

            if (absolutePath.HasValue() && AppConfig.FileSystem.FileExists(absolutePath))
            {
                UpdateBinaryUI();
                AppConfig.FileSystem.FileDelete(absolutePath);
                if (AppConfig.FileSystem.FileExists(absolutePath))
                {
                    AppConfig.Logger.Debug("Failed to delete " + absolutePath, nameof(DeleteBinary));
                }
            }
        }
        
        public override IAnswerData GetAnswer()
        {
            // A name whose file no longer exists on disk yields no answer.
            return _binaryName.HasValue() && BinaryPath.HasValue() && AppConfig.FileSystem.FileExists(BinaryPath) ? new StringData(_binaryName) : null;
        }

        protected virtual void SetFile(string filePath)
        {
            if (_binaryName.HasValue())
                DeleteBinary();

            if (filePath == null || !AppConfig.FileSystem.FileExists(filePath))
            {
                _binaryName = null;
            }
            else
            {
                var extension = Path.GetExtension(filePath);
                // Eighteen digits of UTC time down to microseconds, plus the source extension; the
                // random offset of up to 10,000,000 ticks (one second) reduces clashes between
                // files set at the same instant.
                _binaryName = (CoreTime.UtcNow.AddTicks(AppUtils.Random.Next(0, 10000000))).ToString("yyMMddHHmmssffffff") + extension;
                var destPath = BinaryPath;

                // Source removal is skipped when DeleteSourceFile is false, as dynamic images set
                // it.
                AppConfig.FileSystem.FileCopy(filePath, destPath);

                if (DeleteSourceFile)
                    AppConfig.FileSystem.FileDelete(filePath);

                if (_isCapture && CopyToGallery)
                {
                    VirtualUI.D.CopyToGallery(Parent.Context, BinaryPath);
                }
            }

            _isCapture = false;
        }

        public virtual void SetBinaryData(string result)
        {
            // A null or empty result skips the size check and goes straight to SetFile, which
            // clears the answer.
            if (result.HasValue())
            {
                var sizeCheckError = IsFileTooLarge(result);
                if (sizeCheckError.Failed)
                {
                    // Oversized files are rejected with an alert; the answer and IsWaitingForData
                    // are left unchanged.
                    Parent.ShowAlert(sizeCheckError.Message.ToString());
                    return;
                }
            }

            lock (_binaryLock)
            {
                SetFile(result);
            }

            IsWaitingForData = false;

            HandleAnswerChangedOnBgWorker(updateUI: true, validateConstraintsInline: false, showConstraintMessage: true);
        }

        protected MethodResult IsFileTooLarge(string result)
        {
            if (!result.HasValue())
                return new MethodResult { Failed = true, Message = new ParamString(VirtualUI.T.ErrorOccurred)};

            // A missing file passes here; SetFile then treats it as no file and clears the answer.
            if (!AppConfig.FileSystem.FileExists(result))
                return new MethodResult { Failed = false };

            var sizeInBytes = new FileInfo(result).Length;
            const int mbToBytes = 1024 * 1024;

            // The check is strictly greater than, so at 10 MB a file of 10,485,760 bytes passes
            // and one byte more fails.
            if (sizeInBytes > MaxFileSizeMB * mbToBytes)
            {
                return new MethodResult
                {
                    Failed = true,
                    Message = new ParamString(VirtualUI.T.MaximumFileSize, MaxFileSizeMB.ToString())
                };
            }

            return new MethodResult { Failed = false };
                
        }

    }

    public abstract class DynamicImageWidgetPR<V> : BinaryWidgetPR<V> where V : BinaryVWidget, new()
    {
        /// <summary>
        /// Read from the base constructor, so overrides must not depend on state set by derived
        /// constructors.
        /// </summary>
        protected abstract bool IsDynamicImage { get; }
        /// <summary>
        /// Holds a SystemIcon name: Loading while a download is pending, NotFound after a failed
        /// fetch, otherwise null.
        /// </summary>
        protected string Icon {get; set;}

        protected virtual bool IsReadOnly => Icon == SystemIcon.Loading.ToString() || (Model?.IsReadOnly ?? false);

        /// <summary>
        /// Clearing is offered after a failed fetch, or when a real file is shown with no icon, but
        /// never while loading.
        /// </summary>
        protected override bool CanClear => !IsReadOnly && (Icon == SystemIcon.NotFound.ToString() || (string.IsNullOrEmpty(Icon) && _binaryName.HasValue()));

        protected BackgroundScheduler DynamicImageScheduler { get; private set; }

        protected DynamicImageWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
            if (IsDynamicImage)
            {
                // Runs FetchDynamicImage on the parent's background worker; only dynamic images
                // get a scheduler.
                DynamicImageScheduler = parent.BgWorker.GetScheduler(FetchDynamicImage);
            }
        }

        protected void ShowNotFoundImage()
        {
            // Designer revisions below 101 get no not-found icon; both branches clear the answer.
            if (Parent.Model.BaseConfig.DesignerRev < 101)
            {
                Icon = null;
                SetBinaryData(null);
            }
            else
            {
                Icon = SystemIcon.NotFound.ToString();
                SetBinaryData(null);    
            }
             
        }

        protected virtual void FetchDynamicImage()
        {
            Icon = null;
            // Files come from the loader's store, so they are kept after being copied.
            DeleteSourceFile = false;

            if (_binaryName.HasValue() && AppConfig.FileSystem.FileExists(BinaryPath))
            {
                VView.UpdateUI();
                return;
            }

            if (!_binaryName.HasValue())
            {
                SetBinaryData(null);
                return;
            }

            // The loader answers at once with "FAILED", "DOWNLOADING" or a local path, and later
            // calls back with a path and URI. The callback is dropped if the widget was disposed
            // (Model null) or the answer has changed since the request.
            var localPath = FileLoader.RequestFilePath(_binaryName, (path, uri) =>
            {
                Parent?.BgWorker.Queue(() =>
                {
                    if (Model == null) return;
                    if (_binaryName != uri) return;

                    if (path == "FAILED")
                        ShowNotFoundImage();
                    else
                    {
                        // Downloaded images are shrunk to the parent's size before being stored.
                        VirtualUI.D.ResizeImageFile(path, Parent.ImgResizeTo);
                        Icon = null;
                        SetBinaryData(path);
                    }
                }, false);
            }, false, false);

            if (localPath == "FAILED")
                ShowNotFoundImage();
            else if (localPath == "DOWNLOADING")
            {
                // The loading icon makes the widget read-only and hides the clear button until the
                // callback arrives.
                Icon = SystemIcon.Loading.ToString();
                VView.UpdateUI();
            }
            else
                SetBinaryData(localPath);
        }

        public override void ClearAnswer()
        {
            // Resetting Icon keeps a loading or not-found state from outliving the cleared answer.
            Icon = null;
            base.ClearAnswer();
        }

        public override void Dispose()
        {
            // The scheduler is released before base cleanup, so no further fetches are scheduled.
            DynamicImageScheduler?.Dispose();
            DynamicImageScheduler = null;
            base.Dispose();
        }
    }
}
