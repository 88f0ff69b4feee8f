using System.Collections.Generic;
using Synotec.Common.Utils;

namespace Synotec.Common.ServiceModel.Screens
{
    /// <summary>
    /// Helpers for screen designs: which data-source columns a design part reads, and icon checks.
    /// </summary>
    public static class ScreenUtils
    {
        /// <summary>
        /// Columns a button reads: in its title, its visibility formula and its interaction.
        /// </summary>
        public static List<int> GetColumnBinds(ScreenDesignButton button, FormulaPlaceholderType forType, List<HeaderConfig> headers)
        {
            var result = new List<int>();
            if (button == null)
                return result;

            AddBinds(result, GetColumnBinds(button.Title, forType, headers));
            AddBinds(result, FormulaUtils.GetColumnBinds(button.Visibility, forType, headers));
            AddBinds(result, GetColumnBinds(button.Interaction, forType, headers));
            return result;
        }

        /// <summary>
        /// Columns an interaction reads: placeholders in its value, and its bound value column.
        /// </summary>
        public static List<int> GetColumnBinds(ScreenDesignInteraction interaction, FormulaPlaceholderType forType, List<HeaderConfig> headers)
        {
            var result = new List<int>();
            if (interaction == null)
                return result;

            AddBinds(result, FormulaUtils.GetColumnBinds(interaction.InteractValue, forType, headers));
            if (interaction.InteractValueBind.HasValue && interaction.InteractValueBind.Value >= 0)
                AddBinds(result, new List<int> { interaction.InteractValueBind.Value });
            return result;
        }

        /// <summary>
        /// Columns named in the default text, which is the text screens evaluate.
        /// </summary>
        public static List<int> GetColumnBinds(ScreenDesignTranslationText text, FormulaPlaceholderType forType, List<HeaderConfig> headers)
        {
            if (text == null)
                return new List<int>();

            return FormulaUtils.GetColumnBinds(text.GetDefaultText(), forType, headers);
        }

        /// <summary>
        /// True when no icon is set.
        /// </summary>
        public static bool IsEmptyIcon(string icon)
        {
            return string.IsNullOrWhiteSpace(icon);
        }

        private static void AddBinds(List<int> result, List<int> binds)
        {
            foreach (var col in binds)
            {
                if (!result.Contains(col))
                    result.Add(col);
            }
        }
    }
}
