/*
 * Actions a screen element or data source row can trigger, each with a Display label. IDataSource
 * stores one of these with a target and column, and resolves it for each row. The actions range
 * from dialling, messaging and opening links, documents, screens, entries and tasks, to map
 * lookups, refresh and sync. They also include form commands to save, upload, print or exit.
 */
using System.ComponentModel.DataAnnotations;

namespace Synotec.Common.ServiceModel.Screens
{
    [Translatable]
    public enum InteractionType
    {
        [Display(Name = "No Interaction")]
        None,
        [Display(Name = "Dial Phone Number")]
        Dialer,
        [Display(Name = "Open Link in Web Browser")]
        OpenWeb,
        [Display(Name = "Open Doc")]
        OpenDoc,
        [Display(Name = "Open Screen")]
        OpenScreen,
        [Display(Name = "Open URL in App")]
        OpenURLInApp,
        [Display(Name = "Open Entry")]
        OpenEntry,
        [Display(Name = "Open Task")]
        OpenTask,
        [Display(Name = "Create SMS")]
        CreateSMS,
        [Display(Name = "Create Email")]
        CreateEmail,
        [Display(Name = "Show Co-ordinates On Map")]
        ShowMapCoords,
        [Display(Name = "Show Address On Map")]
        ShowMapAddress,
        [Display(Name = "Refresh Screen")]
        RefreshScreen,
        [Display(Name = "Print Form Entry")]
        PrintFormEntry,
        [Display(Name = "Force Sync")]
        ForceSync,
        /// <summary>
        /// Labels and identifiers differ here and at JumpPage: ExitAllScreens reads as Exit Screen,
        /// and JumpPage reads as Jump To Form Location. Match code by identifier, not by wording.
        /// </summary>
        [Display(Name = "Exit Screen")]
        ExitAllScreens,
        [Display(Name = "Jump To Form Location")]
        JumpPage,
        [Display(Name = "Upload Form")]
        UploadForm,
        [Display(Name = "Upload And Print Form")]
        UploadAndPrintForm,
        [Display(Name = "Exit Without Saving")]
        ExitNoSave,
        [Display(Name = "Exit & Save Changes")]
        ExitSave,
        [Display(Name = "Save Without Exiting")]
        SaveNoExit,
        [Display(Name = "Geocode Address")]
        GeocodeAddress
    }
}
