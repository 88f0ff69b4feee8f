/*
 * Kinds of event a device reports, from user and login changes to crashes, failed transfers, logs
 * and form entries.
 */
using System.ComponentModel.DataAnnotations;

namespace Synotec.Common.ServiceModel.Mobile
{
    public enum DeviceEventType
    {
        UserCreate,
        UserDetailsChange,
        LoggedIn,
        ReadDoc,
        AppCrash,
        TransferFailed,
        ErrorLog,
        DebugLog,
        FormEntry,        
    }
}
