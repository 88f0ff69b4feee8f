namespace Synotec.Common
{
    /// <summary>
    /// Kind of a queued transfer; the name is also the {TransferType} segment of the files route.
    /// </summary>
    public enum TransferType
    {
        FormEntry,
        InitEntryFileUploads,
        FormEntryFileUp,
        FormEntryFileDown,
        TaskUpdate,
        TaskFile,
        DocFile,
        ProviderFile,
        ScreenFile,
        PublicFile,
        DataSources,
        HostedDS,
        DSConnectors,
        UserContentSearch,
        UserTaskSearch,
        AppStateUp,
        ChunkUploaded,
        ChunkUploadedfilesComplete,
        ChunkDownloaded,
        ChunkDownloadedAndAssembled
    }
}
