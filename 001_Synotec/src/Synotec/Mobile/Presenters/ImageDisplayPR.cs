/*
 * Shows one image with a title, where both are passed as the first two page parameters.
 */
using System;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages;

namespace Synotec.Mobile.Presenters
{
    public class ImageDisplayPR : PagePresenterBase<Object, ImageDisplayVPage>
    {
        public string ImagePath = string.Empty;
        
        /// <summary>
        /// True only when a path is set and that file exists.
        /// </summary>
        public bool IsImageValid => !string.IsNullOrEmpty(ImagePath) && AppConfig.FileSystem.FileExists(ImagePath);
                
        protected override void InitialiseModel(object[] parameters)
        {
            // A parameter that is not a string becomes null through the as cast.
            Title = parameters[0] as string;
            ImagePath = parameters[1] as string;
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();
            
            Page.Image.Set(path:ImagePath);
        }

        protected override bool CanShowForceSync => false;
    }
}
