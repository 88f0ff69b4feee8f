/*
 * Pairs a condition string with a font style; both start as null despite their non-nullable types.
 */
namespace Synotec.Common.ServiceModel.Screens
{
    public class ScreenDesignDisplayRule
    {
        public string Condition {get; set;} = null!;
        public ScreenDesignFontStyle Style {get; set;} = null!;
    }
}
