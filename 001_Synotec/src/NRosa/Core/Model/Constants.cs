namespace NRosa.Core.Model
{
    /// <summary>
    /// Data type and control type codes of the form engine. The numbers are stored on instance
    /// nodes (TreeElement.DataType) and compared with the app's own copies (FormPR,
    /// HistoryEntry.NRosaElementMap, XFormAnswerDataParser), so they must not change.
    /// </summary>
    public class Constants
    {
        /// <summary>No type: groups and nodes no bind or control gives a type.</summary>
        public const int DATATYPE_NULL = 0;
        public const int DATATYPE_TEXT = 1;
        public const int DATATYPE_INTEGER = 2;
        public const int DATATYPE_DECIMAL = 3;
        public const int DATATYPE_DATE = 4;
        public const int DATATYPE_TIME = 5;
        public const int DATATYPE_DATE_TIME = 6;
        public const int DATATYPE_CHOICE = 7;
        public const int DATATYPE_CHOICE_LIST = 8;
        public const int DATATYPE_BOOLEAN = 9;
        public const int DATATYPE_GEOPOINT = 10;
        public const int DATATYPE_BARCODE = 11;
        /// <summary>File answers (uploads); held as text.</summary>
        public const int DATATYPE_BINARY = 12;
        public const int DATATYPE_LONG = 13;

        public const int CONTROL_INPUT = 1;
        public const int CONTROL_SELECT_ONE = 2;
        public const int CONTROL_SELECT_MULTI = 3;
        public const int CONTROL_TRIGGER = 9;
        /// <summary>Image upload (all image widgets: photo, gallery, sketch, signature, QR).</summary>
        public const int CONTROL_IMAGE_CHOOSE = 10;
        /// <summary>Label-only control: section, table or gallery header (FormPR's ControlTableData).</summary>
        public const int CONTROL_LABEL = 11;
        public const int CONTROL_AUDIO_CAPTURE = 12;
        public const int CONTROL_VIDEO_CAPTURE = 13;
        /// <summary>Upload of any other media type.</summary>
        public const int CONTROL_FILE_CAPTURE = 14;
    }
}
