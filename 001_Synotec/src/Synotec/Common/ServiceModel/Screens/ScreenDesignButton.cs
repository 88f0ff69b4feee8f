/*
 * Describes a screen button with an optional translated title, icon, background color, font style,
 * interaction and visibility string. IsDisplayable decides whether the button has anything to
 * show. GetTitleText resolves the title for display: row values are substituted first, then
 * evaluation placeholders, and the placeholder check is cached per instance. DefaultTitleBarButton
 * produces an empty, inert button used to fill unused title-bar slots.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using NRosa.Core;
using NRosa.Core.Model.Condition;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class ScreenDesignButton
    {
        [DataMember(Name = "title")]
        public ScreenDesignTranslationText? Title {get; set;}

        [DataMember(Name = "icon")]
        public string? Icon {get; set;}

        [DataMember(Name = "bgColor")]
        public string? BgColor {get; set;}

        [DataMember(Name = "style")]
        public ScreenDesignFontStyle Style {get; set;}

        [DataMember(Name = "interaction")]
        public ScreenDesignInteraction? Interaction {get; set;}

        [DataMember(Name = "visibility")]
        public string? Visibility {get; set;}

        /// <summary>
        /// Null until the first GetTitleText call that gets past a null Title. After that it keeps
        /// the first result for the life of the instance.
        /// </summary>
        private bool? _hasTitleEvals;

        /// <summary>
        /// A button counts as displayable when it has a non-empty icon or a non-empty
        /// default-language title. Translations in other languages alone do not count.
        /// </summary>
        public bool IsDisplayable()
        {
            return !string.IsNullOrEmpty(this.Icon) || (Title != null &&  !String.IsNullOrEmpty(Title.GetDefaultText()));
        }

        public string GetTitleText(EvaluationContext ec, RowData? dsItem = null, List<HeaderConfig>? headers = null)
        {
            if (Title == null) return string.Empty;

            var title = Title.GetDefaultText();
            // Row substitution runs only when both a row and its headers are supplied; with either
            // missing, the raw default text is used.
            if (dsItem != null && headers != null){
                title = FormulaUtils.ReplaceWithRowValues(title, dsItem, headers);
            }

            // The placeholder check runs once, on the text as it stood after row substitution on
            // that first call. Later calls with different rows reuse that answer instead of
            // rechecking.
            if (!_hasTitleEvals.HasValue){
                _hasTitleEvals = FormulaUtils.ContainsPlaceholders(title);
            }

            // Text without placeholders is returned without calling the evaluator.
            if (!_hasTitleEvals.Value) return title;

            return FormulaUtils.ReplaceEvals(ec, title);
        }

        /// <summary>
        /// Empty icon and title make IsDisplayable return false, and the None interaction means
        /// tapping does nothing.
        /// </summary>
        public static ScreenDesignButton DefaultTitleBarButton()
        {
            return new ScreenDesignButton{
                Title = new ScreenDesignTranslationText(string.Empty),
                Style = ScreenDesignFontStyle.DefaultTitleBarButtonStyle(),
                BgColor = "transparent",
                Interaction = new ScreenDesignInteraction{
                    InteractionType = InteractionType.None
                },
                Icon = string.Empty,
                Visibility = string.Empty
            };
        }
    }
}
