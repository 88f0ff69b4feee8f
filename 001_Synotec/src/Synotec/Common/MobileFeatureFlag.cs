namespace Synotec.Common
{
    /// <summary>
    /// Features the server turns on for the app; one value carries the set of enabled features.
    /// </summary>
    [Flags]
    public enum MobileFeatureFlag
    {
        ApiHeaderAccessKeys = 1,
        FileAppLocalChunking = 2,
        FileChunkAllUploads = 4
    }
}
