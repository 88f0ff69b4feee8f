/*
 * Presents a print page for one stored form entry by building an HTML document from its form
 * screen's template and passing it to the page's HTML printer. InitialiseModel loads the entry
 * named by the first parameter. InitialisePage wires the printer with success, cancel and error
 * handlers, and each handler shows a message and queues a return navigation. OnResume generates
 * and prints at most once per presenter. Generate reuses the in-memory or on-disk template while
 * the entry reports it valid, and otherwise rebuilds it, caches it to disk and saves the entry.
 */
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using NRosa.Xpath;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Presenters
{
    public class FormEntryPrintPR : PagePresenterBase<FormEntry, FormEntryPrintVPage>
    {
        #region Properties

        public string JobName { get; set; }
        public string GeneratedTemplate { get; set; }

        private bool _hasPrinted { get; set; }

        #endregion

        #region Init

        protected override void InitialiseModel(object[] parameters)
        {
            // The first parameter must be a boxed Guid, or the cast throws.
            var formEntryId = (Guid)parameters[0];

            Model = FormEntry.Get(formEntryId);
            JobName = Model.FormScreen.Name;
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();

            // The delegate reads GeneratedTemplate each time it is called, so the printer gets the
            // text Generate stored before Print rather than the empty value present now.
            Page.HtmlPrinter.Set(JobName, v => GeneratedTemplate, Model.GennedTemplatePath, () =>
            {
                ShowInfoMessage(T.FormEntryPrintingSuccess, 3000);
                AppConfig.Navigation.QueueGoBack();

            }, () =>
            {
                ShowInfoMessage(T.FormEntryPrintingCanceled, 3000);
                AppConfig.Navigation.QueueGoBack();

            }, (message) =>
            {
                ShowAlert(T.FormEntryPrintingError + ": " + message);
                AppConfig.Navigation.QueueGoBack();

            });
        }

        #endregion

        #region Core methods

        protected override bool CanShowForceSync => false;

        public override void OnResume()
        {
            base.OnResume();

            try
            {
                // The flag is set only after Print returns without throwing, so a failed attempt
                // runs again on the next resume.
                if (_hasPrinted) return;

                Generate();
                Page.HtmlPrinter.Print();

                _hasPrinted = true;
            }
            catch(Exception ex) 
            { 
                // The message is cut to at most 100 characters, and the exception object is passed
                // on only when it is not an XPathException.
                ShowCriticalError(SharedUtils.SubstringSafe(ex.Message, 0, Math.Min(ex.Message.Length, 100)), ex is XPathException ? null : ex); 
            }        
        }

        private void Generate()
        {
            // We already have a generated template from the last context
            // So no need to regenerate it
            if (!string.IsNullOrEmpty(GeneratedTemplate) && Model.IsLastTemplateValid()) return;

            // If a generated template exists and is not obsolete, we should just use it
            if (AppConfig.FileSystem.FileExists(Model.GennedTemplatePath))
            {
                // A cached file that is no longer valid is deleted before a rebuild replaces it.
                if (Model.IsLastTemplateValid())
                {
                    GeneratedTemplate = AppConfig.FileSystem.FileReadText(Model.GennedTemplatePath, false);
                    return;
                }
                else
                    AppConfig.FileSystem.FileDelete(Model.GennedTemplatePath);
            }

            // The helper's context is the entry, so template placeholders resolve against this
            // entry's data.
            var helper = new FormulaHelper().InitContext(Model);

            var templateCode = AppConfig.FileSystem.FileReadText(Model.FormScreen.AppTemplatePath, false, true);
            GeneratedTemplate = helper.ReplaceAllPlaceholders(templateCode, null);

            // On Android and iOS, quoted references to files under the app root are inlined as
            // base64 data URIs, and references to files that do not exist are removed.
            if (D.OS.In(DeviceOS.Android, DeviceOS.IOS))
            {
                var missingFiles = new List<string>();
                var matches =
                    Regex.Matches(GeneratedTemplate, "(?<=\"|')[^\"|']*?" + AppConfig.FileSystem.AppRoot.Replace("/", @"\/") + "[^\"|']*?(?=\"|')");

                foreach (Match match in matches)
                {
                    var fileInsideWhitelist = match.Value.Replace("file://", string.Empty);

                    if(!AppConfig.FileSystem.FileExists(fileInsideWhitelist))
                    {
                        missingFiles.Add(match.Value);
                        continue;
                    }

                    var bytes = AppConfig.FileSystem.FileReadBytes(fileInsideWhitelist, false);
                    // Replace swaps every occurrence at once, so a reference that appears again is
                    // already gone when its later match runs.
                    GeneratedTemplate = GeneratedTemplate.Replace(match.Value, @"data:" + SharedUtils.GetFileMimeType(fileInsideWhitelist) + ";base64, " + Convert.ToBase64String(bytes));
                }

                // @Legacy(Missing resources): Handle missing files.
                // We need to remove missing references to avoid breaking the form.
                foreach (var missingResourceTag in missingFiles)
                {
                    // Blanking leaves an empty quoted value where the reference was.
                    GeneratedTemplate = GeneratedTemplate.Replace(missingResourceTag, string.Empty);
                }
            }

            // The disk copy lets a later Generate call skip the rebuild while the entry still
            // reports its last template valid.
            AppConfig.FileSystem.FileWriteText(Model.GennedTemplatePath, GeneratedTemplate, false);
            
            // Records the generate key that this template was produced from.
            Model.LastTemplateGenerateKey = Model.TemplateGenerateKey;
            // The upload may have marked the stored entry sent since Model was loaded: keep that mark.
            Model.NeedsTransfer = FormEntry.Get(Model.Id)?.NeedsTransfer ?? Model.NeedsTransfer;
            // Saves the key and the merged transfer flag. If the stored entry is not found, the
            // in-memory flag is kept.
            Model.Save();
        }

        #endregion
    }
}
