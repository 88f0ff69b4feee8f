/*
 * Defines the static choice list: a collection contract serialized as a plain list of options,
 * each pairing a value string with translated text.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Screens
{
    [CollectionDataContract]
    public class FormDesignChoiceStaticOptions : List<FormDesignChoiceStaticOption>
    {
    }

    [DataContract]
    public class FormDesignChoiceStaticOption
    {
        [DataMember(Name = "val")]
        public string Value { get; set; }
        [DataMember(Name = "text")]
        public ScreenDesignTranslationText Text { get; set; }
    }
}
