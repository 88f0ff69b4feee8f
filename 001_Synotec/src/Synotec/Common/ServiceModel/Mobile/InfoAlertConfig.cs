using System.Runtime.Serialization;
using Synotec.Common.ServiceModel.Screens;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// The tasks banner on the start screen. Texts, colours and visibility may be formulas; an
    /// empty value keeps the app's default. With nothing configured the banner shows the task
    /// counts with the flag icon and opens the task list.
    /// </summary>
    [DataContract]
    public class InfoAlertConfig
    {
        /// <summary>
        /// Formula giving "true" or "false"; empty shows the banner.
        /// </summary>
        [DataMember]
        public string Visibility { get; set; }

        /// <summary>
        /// A "#rrggbb" colour, or a formula giving one.
        /// </summary>
        [DataMember]
        public string BackgroundColor { get; set; } = string.Empty;

        [DataMember]
        public string Icon { get; set; } = SystemIcon.Flag.ToString();

        [DataMember]
        public ScreenDesignTranslationText Title { get; set; } = new ScreenDesignTranslationText();

        [DataMember]
        public ScreenDesignFontStyle TitleStyle { get; set; } = new ScreenDesignFontStyle { Color = string.Empty };

        [DataMember]
        public ScreenDesignTranslationText Subtitle { get; set; } = new ScreenDesignTranslationText();

        [DataMember]
        public ScreenDesignFontStyle SubtitleStyle { get; set; } = new ScreenDesignFontStyle { Color = string.Empty };

        [DataMember]
        public ScreenDesignInteraction Interaction { get; set; } = new ScreenDesignInteraction
        {
            InteractionType = InteractionType.OpenScreen,
            InteractScreen = CommonConstants.SCREEN_TASKS.ToString()
        };
    }
}
