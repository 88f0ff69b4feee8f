namespace NRosa.Core.Model.Condition
{
    /// <summary>
    /// Kinds of hot data held by EvaluationContext while media is being captured: the capture
    /// date (IMGDATE), the capture position (geo functions) and the gallery's per-file metadata.
    /// </summary>
    public enum HotDataType
    {
        ImgDate,
        GeoPosition,
        GalleryMeta
    }
}
