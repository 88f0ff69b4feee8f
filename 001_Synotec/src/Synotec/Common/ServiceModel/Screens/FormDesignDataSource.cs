/*
 * Maps the JSON shape of a form control's choice list onto classes. FormDesignChoicesDataSource
 * names a data source, its bind type, display and value columns, optional sorting, filters and
 * formula columns, and the two smaller classes describe one filter and one computed column. Each
 * [DataMember(Name = ...)] fixes the serialized key, so renaming a C# property leaves the wire
 * format unchanged, while editing a Name string breaks compatibility with existing payloads.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class FormDesignChoicesDataSource
    {
        [DataMember(Name = "slistid")]
        public string DataSourceId { get; set; }

        [DataMember(Name = "listbindtype")]
        public FormDesignDataSourceBindType BindType { get; set; }

        [DataMember(Name = "slfilters")]
        public List<FormDesignChoiceFilter> Filters { get; set; }

        [DataMember(Name = "displayColumn")]
        public string DisplayColumn { get; set; }

        [DataMember(Name = "valueColumn")]
        public string ValueColumn { get; set; }

        /// <summary>
        /// Nullable so that a missing sort order stays null instead of taking the enum's default
        /// value.
        /// </summary>
        [DataMember(Name = "sortOrderType")]
        public RowSortType? SortType { get; set; }

        [DataMember(Name = "sortOrderColumn")]
        public string SortColumn { get; set; }

        [DataMember(Name = "formulaColumns")]
        public List<FormDesignDataSourceFormulaColumn> FormulaColumns { get; set; }

        [DataMember(Name = "dataSourceType")]
        public string DataSourceType { get; set; }
    }

    [DataContract]
    public class FormDesignDataSourceFormulaColumn
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "calculate")]
        public string Calculate { get; set; }
    }

    [DataContract]
    public class FormDesignChoiceFilter 
    {
        [DataMember(Name = "header")]
        public string Header { get; set; }

        [DataMember(Name = "filtertype")]
        public string FilterType { get; set; }

        [DataMember(Name = "dataname")]
        public string DataName { get; set; }

        [DataMember(Name = "formula")]
        public string Formula { get; set; }
    }
}
