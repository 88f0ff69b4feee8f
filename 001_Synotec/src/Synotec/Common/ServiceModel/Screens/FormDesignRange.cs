/*
 * A string min/max pair with an enable flag; FormDesignControl uses it for Length, Range and
 * RepeatRange.
 */
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class FormDesignRange
    {
        [DataMember(Name="isEnabled")]  public bool IsEnabled { get; set; }
        [DataMember(Name="min")]  public string Minimum { get; set; }
        [DataMember(Name="max")]  public string Maximum { get; set; }
    }
}
