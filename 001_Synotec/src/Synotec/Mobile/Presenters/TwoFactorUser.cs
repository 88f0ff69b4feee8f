/*
 * Holds a login ID and password as plain, unvalidated, settable strings.
 */
namespace Synotec.Mobile.Presenters {
    
    public class TwoFactorUser {
        
        public string LoginId { get; set; }
        public string Password { get; set; }
    }
}
