/*
 * Icon styles a screen can use, with Display labels that differ from several identifiers. Default
 * has no label.
 */
using System.ComponentModel.DataAnnotations;

namespace Synotec.Common.ServiceModel.Screens
{
    [Translatable]
    public enum IconSet
    {
        Default,
        [Display(Name = "Color - Standard")]
        Color,
        [Display(Name = "Color - Cute")]
        ColorCute,
        [Display(Name = "Color - Hand Drawn")]
        ColorDrawn,
        [Display(Name = "iOS Filled")]
        IOSFilled,
        [Display(Name = "iOS Outline")]
        IOSOutline,
        /// <summary>
        /// Lollipop shows as Material Rounded, OfficeLarge as Color - Office, and Win8 and Win10 as
        /// Windows Filled and Windows Outline. Search by identifier, not by the label users see.
        /// </summary>
        [Display(Name = "Material Rounded")]
        Lollipop,
        [Display(Name = "Color - Office")]
        OfficeLarge,
        [Display(Name = "Color - Pastel")]
        ColorPastel,
        [Display(Name = "Windows Filled")]
        Win8,
        [Display(Name = "Windows Outline")]
        Win10
    }
}
