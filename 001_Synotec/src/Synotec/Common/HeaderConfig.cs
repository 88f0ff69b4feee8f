using System;
using System.Collections.Generic;
using Synotec.Common.ServiceModel.Screens;

namespace Synotec.Common
{
    /// <summary>
    /// One column of a data source: its name, data type, where a listing row shows it, and the
    /// style rules for its cells. Downloaded as the JSV list HeadersJsv.
    /// </summary>
    public class HeaderConfig
    {
        public string Name { get; set; }

        public ItemDataType DataType { get; set; }

        public RowDisplayPosition DisplayAt { get; set; }

        /// <summary>
        /// True to keep the column out of the user's filter choices.
        /// </summary>
        public bool DisableFilter { get; set; }

        /// <summary>
        /// Conditional styles; the first rule whose condition holds styles the cell.
        /// </summary>
        public List<ScreenDesignDisplayRule> DisplayRules { get; set; }

        /// <summary>
        /// Id of another data source this column refers to; it is downloaded with this one.
        /// </summary>
        public Guid? RefId { get; set; }

        /// <summary>
        /// Row formula deciding whether the image in a cell of this column is downloaded ahead.
        /// </summary>
        public string DownloadImagesFormula { get; set; }
    }
}
