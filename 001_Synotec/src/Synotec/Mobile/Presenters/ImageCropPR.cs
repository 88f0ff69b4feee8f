/*
 * Presents a crop screen for an image file that belongs to a binary form widget, and writes the
 * cropped result back into that widget. InitialiseModel must run before InitialisePage, because
 * the page wiring reads BinaryPR and ImagePath. Confirm asks the draw view to save the crop to the
 * same path it drew as background. The view's completion callback reaches HandleResult, which
 * marks the widget cropped, reloads its data, saves the form screen and leaves. Cancel and back go
 * through NavBackBtnTapped instead, which clears the widget's waiting state.
 */
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Mobile.Presenters.FormWidgets;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;
using Synotec.Common.Utils;
using Synotec.Common;
using System.Collections.Concurrent;
using ServiceStack.Text;
using static Android.Provider.MediaStore;
using Synotec.Mobile.Pages;
using System.Text.Json;
using Android.Views;

namespace Synotec.Mobile.Presenters
{
    public class ImageCropPR : PagePresenterBase<object, ImageCropVPage>
    {
        public IBinaryWidgetPR BinaryPR { get; private set; }
        public string ImagePath { get; private set; }

        public ImageCropPR()
        {
            Title = VirtualUI.T.CropImage;
        }

        protected override void InitialiseModel(object[] parameters)
        {
            // Expected parameter layout is [0] the owning widget and [1] the image path; both use
            // `as`, so an argument of the wrong type becomes null rather than throwing here.
            BinaryPR = parameters[0] as IBinaryWidgetPR;
            ImagePath = parameters[1] as string;
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();

            Page.ResetBtn.Set(tapped: () => Reset());

            Page.CancelBtn.Set(tapped: () =>
            {
                // Cancel marks the widget as not cropped, then goes through the override below so
                // the widget and its form also stop waiting.
                BinaryPR.HasCropped = false;
                NavBackBtnTapped();
            });

            Page.ConfirmBtn.Set(tapped: () => Confirm());

            Page.DrawView.Set(
                drawBgPath: ImagePath,
                cropSaveCompleted: (v, r) => HandleResult(r)
            );

            // Runs after the draw view has its background path, so the crop area starts from its
            // default every time the page is built.
            Reset();
        }

        protected override bool CanShowForceSync => false;

        void Reset()
        {
            if (Page.DrawView == null) return;

            Page.DrawView.ResetCropArea();
        }

        void Confirm()
        {
            // With no path there is nowhere to save to; the outcome does not come back here but
            // arrives later through the cropSaveCompleted callback into HandleResult.
            if (Page?.DrawView == null || !ImagePath.HasValue()) return;

            Page.DrawView.SaveCropImage(ImagePath);
        }

        void HandleResult(MethodResult saveResult)
        {
            // A null result counts as a failure through `?? true`; the user stays on the page and
            // can retry or cancel.
            if (saveResult?.Failed ?? true)
            {
                ShowAlert(VirtualUI.T.CouldNotCropImage);
                return;
            }

            BinaryPR.HasCropped = true;

            if (ImagePath.HasValue())
            {
                BinaryPR.SetBinaryData(ImagePath);
            }

            // Saves without the flag the method takes, then calls the base navigation directly, so
            // the waiting flag and busy reset in this class's override are not applied on the
            // success path.
            BinaryPR.Parent.SaveAnswersForCurrentScreen(false);
            base.NavBackBtnTapped();
        }

        /// <summary>
        /// Leaving without a crop (cancel, back): no image comes back, so the widget and its form stop waiting.
        /// </summary>
        protected override void NavBackBtnTapped()
        {
            BinaryPR.IsWaitingForData = false;
            BinaryPR.Parent.SetBusy(false, null, true);
            base.NavBackBtnTapped();
        }

        public override void Dispose()
        {
            // Drops the widget reference so this presenter no longer holds the form after
            // disposal.
            BinaryPR = null;
            base.Dispose();
        }
    }
}
