/*
 * Lists the sign-in providers an account can be set to. None is labelled Built-in Authentication,
 * and Okta and REST carry no Display attribute.
 */
using System.ComponentModel.DataAnnotations;
namespace Synotec.Common
{
    public enum AuthType
    {
        [Display(Name = "Built-in Authentication")]
        None,
        Okta,
        REST,
        [Display(Name = "Azure Active Directory")]
        Azure,
        [Display(Name = "Ping Identity")]
        Ping
    }
}
