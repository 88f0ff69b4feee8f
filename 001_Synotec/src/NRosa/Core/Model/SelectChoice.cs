using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Services.Locale;
using Synotec.Common;

namespace NRosa.Core.Model
{
    /// <summary>
    /// One option of a select: a data source row, or a static item of the form whose Data holds
    /// the value (column 0) and the label text (column 1). Static items may take their label
    /// from itext (TextID).
    /// </summary>
    public class SelectChoice : RowData
    {
        /// <summary>
        /// Itext id of a static item's label; null for plain labels and data source rows.
        /// </summary>
        public string TextID { get; set; }

        /// <summary>
        /// Plain label text of a static item.
        /// </summary>
        public string LabelInnerText { get; set; }

        public SelectChoice()
        {
        }

        /// <summary>
        /// A static item with its value and label.
        /// </summary>
        public SelectChoice(string textID, string labelInnerText, string value)
        {
            TextID = textID;
            LabelInnerText = labelInnerText;
            Data = new List<string> { value ?? string.Empty, labelInnerText ?? string.Empty };
            ValueColumn = 0;
            DisplayColumn = 1;
            UseDSDisplayCol = false;
        }

        /// <summary>
        /// Copies of the choices (sharing their cells) that read their value from valueCol and their
        /// title from displayCol (or the data source's title column), numbered 0.. in list order.
        /// </summary>
        public static List<SelectChoice> CopyListWithNewIndices(List<SelectChoice> l, int valueCol, int displayCol, bool useDsDisplay)
        {
            var result = new List<SelectChoice>(l?.Count ?? 0);
            if (l == null)
            {
                return result;
            }
            for (int i = 0; i < l.Count; i++)
            {
                SelectChoice c = l[i];
                result.Add(new SelectChoice
                {
                    Data = c.Data,
                    Index = i,
                    TextID = c.TextID,
                    LabelInnerText = c.LabelInnerText,
                    ValueColumn = valueCol,
                    DisplayColumn = displayCol,
                    UseDSDisplayCol = useDsDisplay
                });
            }
            return result;
        }

        /// <summary>
        /// The label without formula evaluation: the itext in the form's current language, else
        /// the plain label, else the display cell.
        /// </summary>
        public string GetRawDisplayText(FormDef f)
        {
            if (TextID != null && f != null)
            {
                string text = f.GetIText(TextID, null);
                if (text != null)
                {
                    return text;
                }
            }
            if (LabelInnerText != null)
            {
                return LabelInnerText;
            }
            return CellString(UseDSDisplayCol ? 1 : DisplayColumn);
        }

        public Selection GetSelection()
        {
            return new Selection(this);
        }

        /// <summary>
        /// Puts the label of the new language into the display cell of a static item, so row
        /// filtering and searching see the text shown.
        /// </summary>
        public void LocaleChanged(string locale, Localizer localizer)
        {
            if (TextID == null || localizer == null || Data == null || Data.Count < 2)
            {
                return;
            }
            string current = locale ?? localizer.GetLocale() ?? localizer.GetDefaultLocale();
            string text = localizer.GetRawText(current, TextID);
            if (text == null && localizer.GetDefaultLocale() != null)
            {
                text = localizer.GetRawText(localizer.GetDefaultLocale(), TextID);
            }
            if (text != null)
            {
                Data[1] = text;
            }
        }
    }
}
