/*
 * Describes what happens when a control is activated: the interaction type, a target screen, a
 * value or bound column, and names of data to reload. GetOpenKey turns the target into a Guid. It
 * returns the screen id when one is set, a document id for OpenDoc when the value parses, and
 * Guid.Empty otherwise.
 */
using System;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class ScreenDesignInteraction
    {
        [DataMember(Name = "interactionType")]
        public InteractionType InteractionType {get; set;}

        [DataMember(Name = "interactionScreen")]
        public string InteractScreen {get; set;}

        [DataMember(Name = "interactValue")]
        public string InteractValue {get; set;}

        [DataMember(Name = "interactValueBind")]
        public int? InteractValueBind {get; set;}

        [DataMember(Name = "reloadDatanames")]
        public string ReloadDatanames {get; set;}

        public Guid GetOpenKey()
        {
            // Only when no screen is set does the method fall back to InteractValue. In that case
            // only OpenDoc is considered.
            if (string.IsNullOrEmpty(InteractScreen)){
                // Open another existing document by ID
                if (InteractionType == InteractionType.OpenDoc && !string.IsNullOrEmpty(InteractValue)){
                    if (Guid.TryParse(InteractValue, out var guid)){
                        return guid;
                    }
                }
                // Guid.Empty stands for no target: wrong type, empty value, or a value that is not
                // a Guid.
                return Guid.Empty;
            }
            // Unlike the InteractValue branch, this uses Parse, so a non-Guid screen value throws
            // FormatException.
            return Guid.Parse(InteractScreen);
        }
    }
}
