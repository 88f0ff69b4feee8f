/*
 * Models a form screen as a title, metadata and a tree of FormDesignControl items. It does not
 * derive from ScreenDesignBase, so it has no designer revision. GetTitleBar searches only the
 * top-level list. GetControlsFlat walks each top-level control's own flattening, so nested
 * controls are included. The nested Constants classes hold display strings for field kinds,
 * layouts, choice styles and data-source kinds. Several of these contain spaces or parentheses, so
 * comparisons must use the exact text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Synotec.Common.Utils;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class FormDesign
    {        
        [DataMember(Name = "title")]
        public string Title {get; set;} = null!;

        [DataMember(Name = "metadata")]
        public List<ScreenDesignMeta> Metadata {get; set;} = null!;

        [DataMember(Name = "controls")]
        public List<FormDesignControl> Controls {get; set;} = null!;

        /// <summary>
        /// Looks only at top-level controls and throws when Controls is null, unlike
        /// GetControlsFlat.
        /// </summary>
        public FormDesignControl? GetTitleBar()
        {
            return Controls.FirstOrDefault(c => c.Type == FormDesignControlType.titleBar);
        }

        /// <summary>
        /// Lazily yields controls in list order. Each top-level control contributes whatever its
        /// own GetControlsFlat returns.
        /// </summary>
        public IEnumerable<FormDesignControl> GetControlsFlat()
        {
            // A null list yields an empty sequence instead of throwing.
            if (Controls != null){
                if (Controls.Count == 0) yield break;
                foreach (var control in Controls.SelectMany(c => c.GetControlsFlat())){
                    yield return control;
                }
            }
        }

        /// <summary>
        /// The values are human-readable labels, for example "Horizontal (Tablets Only)". They are
        /// not identifiers.
        /// </summary>
        public static class Constants 
        {
            public static class Kind 
            {
                public const string Integer = "Integer";
                public const string Decimal = "Decimal";
                public const string Image = "Image";
                public const string DateOnly = "Date Only";
                public const string TimeOnly = "Time Only";
            }
            public static class Layout 
            {
                public const string Vertical = "Vertical";
                public const string Horizontal = "Horizontal";
                public const string HorizontalTabletsOnly = "Horizontal (Tablets Only)";
            }
            public static class DisplayStyle
            {
                public const string DropDownList = "Drop Down List";
                public const string ListOfChoices = "List of Choices";
                public const string AutoCompleteSearch = "Auto-Complete Search";
            }
            public static class ChoicesFrom 
            {
                public const string DataSource = "Data Source";
                public const string StaticList = "Static List";
            }
            public static class DataSourceType 
            {
                public const string ExistingSources = "ExistingSources";
                public const string FormulaData = "FormulaData";
            }
        }
    }
}
