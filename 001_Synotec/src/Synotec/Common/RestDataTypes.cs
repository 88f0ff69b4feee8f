/*
 * Options for REST calls and push messages: the auth scheme and the body format. RawJson and
 * RawXml carry no Display label, unlike the other formats.
 */
using System.ComponentModel.DataAnnotations;

namespace Synotec.Common
{ 
    public enum PushMessageType { Notice, Task }

    [Translatable]
    public enum RESTAuthType
    {
        None,
        Basic    
    }
    [Translatable]
    public enum RESTFormat
    {
        [Display(Name = "JSON")]
        Json,
        [Display(Name = "XML")]
        Xml,
        [Display(Name = "URL Encoded")]
        UrlEncoded,
        RawJson,
        RawXml
    }   
}
