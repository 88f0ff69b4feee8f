/*
 * Models an icon-board screen design as a flat list of typed controls. GetTitleBar picks the title
 * bar out of that list. The static GetDefaultTitleBar builds a fresh title bar with a back button
 * that exits all screens, a sync button and two default right-hand buttons. Three properties named
 * as deprecated remain mapped to their serialized keys, so payloads that still contain them keep
 * deserializing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class IconBoardDesign : ScreenDesignBase
    {
        [DataMember(Name = "controls")]
        public List<IconBoardDesignControl> Controls { get; set; }

        public IconBoardDesignControl GetTitleBar()
        {
            // Returns the first title-bar control, or null when there is none; any further title
            // bars are ignored, and a null Controls list makes FirstOrDefault throw
            // ArgumentNullException.
            return this.Controls.FirstOrDefault(c => c.Type == IconBoardControlType.titleBar);
        }

        public static IconBoardDesignControl GetDefaultTitleBar(string title)
        {
            // Builds new objects on every call, so callers can modify the result without affecting
            // other designs. Only the first left button gets an explicit bold "#3f3f3f" style; the
            // other buttons use the shared defaults.
            return new IconBoardDesignControl
            {
                Type = IconBoardControlType.titleBar,
                Title = new ScreenDesignTranslationText(title, true),
                TitleLeftBtn0 = new ScreenDesignButton
                {
                    Icon = SystemIcon.Back.ToString(),
                    Style = new ScreenDesignFontStyle
                    {
                        Color = "#3f3f3f",
                        Decor = ScreenDesignFontDecor.Bold
                    },
                    Interaction = new ScreenDesignInteraction
                    {
                        InteractionType = InteractionType.ExitAllScreens
                    }
                },
                TitleLeftBtn1 = new ScreenDesignButton
                {
                    Icon = SystemIcon.Sync.ToString(),
                    Style = ScreenDesignFontStyle.DefaultTitleBarButtonStyle(),
                    Interaction = new ScreenDesignInteraction
                    {
                        InteractionType = InteractionType.ForceSync
                    }
                },
                TitleRightBtn0 = ScreenDesignButton.DefaultTitleBarButton(),
                TitleRightBtn1 = ScreenDesignButton.DefaultTitleBarButton()
            };
        }  
    }

    [DataContract]
    public class IconBoardDesignControl : ScreenDesignControlBase
    {
        [DataMember(Name = "type")]
        public IconBoardControlType Type { get; set; }

        [DataMember(Name = "autoIcons")]
        public bool AutoIcons { get; set; }

        [DataMember(Name = "iconBtn")]
        public ScreenDesignButton IconBtn { get; set; }

        [DataMember(Name = "badgeBtn")]
        public ScreenDesignButton BadgeBtn { get; set; }

        /// <summary>
        /// Keeps the key "iconTitle" even though the C# name marks it deprecated; removing it would
        /// drop that value from payloads that still carry it.
        /// </summary>
        [DataMember(Name = "iconTitle")]
        public ScreenDesignTranslationText DeprecatedIconTitle { get; set; }

        [DataMember(Name = "displayIcon")]
        public string DeprecatedDisplayIcon { get; set; }

        [DataMember(Name = "interaction")]
        public ScreenDesignInteraction DeprecatedInteraction { get; set; }
    }
}
