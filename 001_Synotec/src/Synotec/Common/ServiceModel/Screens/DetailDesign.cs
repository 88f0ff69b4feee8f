/*
 * Models a detail screen as a list of DetailDesignControl items, adding them to the title,
 * metadata and revision fields of ScreenDesignBase. GetTitleBar finds the title-bar control in
 * that list. GetDefaultTitleBar builds a fresh title bar that callers can use when the list has
 * none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Synotec.Common.Utils;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class DetailDesign : ScreenDesignBase
    {        
        /// <summary>
        /// Starts null, so GetTitleBar throws from FirstOrDefault until a list is assigned or
        /// deserialized.
        /// </summary>
        [DataMember(Name = "controls")]
        public List<DetailDesignControl> Controls {get; set;} = null!;

        /// <summary>
        /// Returns the first control whose Type is titleBar, or null when the list has no such
        /// control.
        /// </summary>
        public DetailDesignControl? GetTitleBar()
        {
            return Controls.FirstOrDefault(c => c.Type == DetailDesignControlType.titleBar);
        }

        public static DetailDesignControl GetDefaultTitleBar(string title)
        {
            // The title goes through the splitting constructor, so a value like "Home|fra:Accueil"
            // becomes two language entries instead of one literal string.
            var titletext = new ScreenDesignTranslationText(title);
            // The left slots get a back button that exits all screens and a sync button that
            // forces a sync. The right slots get DefaultTitleBarButton instances, which have no
            // icon or title, so IsDisplayable is false for them.
            var output = new DetailDesignControl{
                Type = DetailDesignControlType.titleBar,
                Title = titletext,
                TitleLeftBtn0 = new ScreenDesignButton{
                    Icon = SystemIcon.Back.ToString(),
                    Style = new ScreenDesignFontStyle{
                        Color = "#3f3f3f",
                        Decor = ScreenDesignFontDecor.Bold
                    },
                    Interaction = new ScreenDesignInteraction{
                        InteractionType = InteractionType.ExitAllScreens
                    },
                },
                TitleLeftBtn1 = new ScreenDesignButton{
                    Icon = SystemIcon.Sync.ToString(),
                    Style = ScreenDesignFontStyle.DefaultTitleBarButtonStyle(),
                    Interaction = new ScreenDesignInteraction{
                        InteractionType = InteractionType.ForceSync
                    }
                },
                TitleRightBtn0 = ScreenDesignButton.DefaultTitleBarButton(),
                TitleRightBtn1 = ScreenDesignButton.DefaultTitleBarButton(),
            };
            return output;
        }
    }
}
