namespace Synotec.Common.ServiceModel.Screens
{
    /// <summary>
    /// Built-in icons. The member names are the icon resource names.
    /// </summary>
    public enum SystemIcon
    {
        AnnoText,
        ArrowLeft,
        ArrowRight,
        Back,
        Documents,
        Filter,
        Flag,
        Form,
        Forward,
        History,
        Info,
        List,
        Loading,
        NotFound,
        PageFirst,
        PageLast,
        PageNext,
        PagePrevious,
        Settings,
        Stop,
        Sync,
        SyncCross,
        SyncTick
    }
}
