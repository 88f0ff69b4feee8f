namespace Synotec.Mobile.Abstraction
{
    /// <summary>
    /// Navigation targets: the app's own views, then the external (Ext) activities. The value is also
    /// the request code of an external activity.
    /// </summary>
    public enum AppView
    {
        Settings,
        History,
        SavedEntries,
        Tasks,
        TaskDetail,
        TaskFiles,
        IconBoard,
        Form,
        FormEntryPrint,
        Listing,
        Detail,
        Mapping,
        Filter,
        MapDisplay,
        MapCapture,
        ImageCapture,
        ImageDisplay,
        ImageCropDisplay,
        SketchCapture,
        BarcodeCapture,
        Gallery,
        WebDisplay,
        ExtImageCapture,
        ExtImageSelect,
        ExtImageMultiSelect,
        ExtVideoCapture,
        ExtVideoSelect,
        ExtVideoPlay,
        ExtAudioCapture,
        ExtAudioSelect,
        ExtAudioPlay,
        ExtFileSelect,
        ExtFileView,
        ExtWeb,
        ExtEmail,
        ExtSms,
        ExtDialer,
        ExtWirelessSettings,
        ExtAndroidBatteryOptimization
    }
}
