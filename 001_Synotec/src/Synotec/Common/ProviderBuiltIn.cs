/*
 * Organisation-level values that can be inserted into output. Each is an uppercase token with a
 * Display name and a Description of what it inserts.
 */
namespace Synotec.Common
{
    /// <summary>
    /// Members have no explicit values, so ORGID is 0 and PRIVATETOKEN is 3. Reordering them
    /// changes any stored integers.
    /// </summary>
    public enum ProviderBuiltIn
    {
	    [System.ComponentModel.DataAnnotations.Display(Name = "Organization Id", Description = "Inserts the unique integer identifier of your company account on our platform.")]
	    ORGID,
	    [System.ComponentModel.DataAnnotations.Display(Name = "Organization Letterhead", Description = "Inserts your organization letterhead image as setup in Organisation Setup. If no letterhead is found, the organization logo image is used(if any exists).")]
	    ORGLETTERHEAD,
	    [System.ComponentModel.DataAnnotations.Display(Name = "Organization Name", Description = "Inserts the name of your organization as setup in Organisation Setup")]	
	    ORGNAME,
	    [System.ComponentModel.DataAnnotations.Display(Name = "Organization Private Token", Description = "Inserts the private token of this organization, useful for integrating with external systems where a shared private value is needed for authentication.")]	
        PRIVATETOKEN,
    }
}
