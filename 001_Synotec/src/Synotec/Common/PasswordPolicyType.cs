/*
 * Password policy presets. The Display names restore the spaces and hyphen that the identifiers
 * cannot hold, as in NIST SP 800-63.
 */
using System.ComponentModel.DataAnnotations;
namespace Synotec.Common
{
    [Translatable]
    public enum PasswordPolicyType
    {
        [Display(Name = "Basic")]
        Basic,
        [Display(Name = "NIST SP 800-63")]
        NIST_SP_800_63,
        [Display(Name = "OWASP 2017")]
        OWASP_2017
    }
}
