/*
 * Describes a REST call configured in a screen design: URL, verb, format, body, a translated
 * dialog message, form data and headers. The string and list members are declared non-null but
 * start as null!.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Synotec.Common.Utils;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class ScreenDesignRESTRequest
    {
        [DataMember(Name = "url")]
        public string Url {get; set;} = null!;

        [DataMember(Name = "verb")]
        public string Verb {get; set;} = null!;

        [DataMember(Name = "format")]
        public RESTFormat Format {get; set;}

        [DataMember(Name = "body")]
        public string Body {get; set;} = null!;

        [DataMember(Name = "message")]
        public ScreenDesignTranslationText DialogMessage {get; set;} = null!;

        [DataMember(Name = "formData")]
        public List<KeyValue> FormData { get; set; } = null!;

        [DataMember(Name = "headers")]
        public List<KeyValue> Headers { get; set; } = null!;
    }
}
