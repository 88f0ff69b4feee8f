/*
 * Names the password rules a check can refer to. None comes first, so it is the default value.
 */
using System.ComponentModel.DataAnnotations;
using ServiceStack;

namespace Synotec.Common.ServiceModel.Mobile
{
    public enum PasswordPolicyRule
    {
        None,
        Required,           
        MinLength,          
        MaxLength,          
        CharacterRepeat,
        PolicyRequirement,  
        TooCommon,          
        Reuse
    }
}
