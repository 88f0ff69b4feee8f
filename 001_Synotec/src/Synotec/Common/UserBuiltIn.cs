/*
 * User values that can be inserted into output. Each is an uppercase token with a Display name and
 * a Description. Members have no explicit values, so DEVICEID is 0 and USERLASTNAME is 5.
 */
namespace Synotec.Common
{    
    public enum UserBuiltIn
    {
	    /// <summary>
	    /// DEVICEID and USERID reuse their identifiers as Display names, unlike the friendly labels
	    /// of the other four.
	    /// </summary>
	    [System.ComponentModel.DataAnnotations.Display(Name = "DEVICEID", Description = "")]
	    DEVICEID,
	    [System.ComponentModel.DataAnnotations.Display(Name = "User Email", Description = "The email address of the app user that completed the Form entry")]
	    USEREMAIL,
	    [System.ComponentModel.DataAnnotations.Display(Name = "User External ID", Description = "The External ID value (if any) of the app user that completed the Form entry. External ID can set on the Edit User page.")]
	    USEREXTERNALID,
	    [System.ComponentModel.DataAnnotations.Display(Name = "User First Name", Description = "Inserts the first name of the app user that completed the Form entry")]
	    USERFIRSTNAME,
	    [System.ComponentModel.DataAnnotations.Display(Name = "USERID", Description = "")]
	    USERID,
	    [System.ComponentModel.DataAnnotations.Display(Name = "User Last Name", Description = "Inserts the last name of the app user that completed the Form entry")]
	    USERLASTNAME
    }
}
