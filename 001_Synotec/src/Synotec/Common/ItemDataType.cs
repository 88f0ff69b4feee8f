/*
 * Value types for data item columns, several with Display labels, such as Short Text for String
 * and Long Text for LongText.
 */
using System;

namespace Synotec.Common
{
    [Translatable]
    public enum ItemDataType
    {
        [System.ComponentModel.DataAnnotations.Display(Name = "Short Text")]
        String,
        Number,
        [System.ComponentModel.DataAnnotations.Display(Name = "Date & Time")]
        DateTime,
        Image,
        Icon,
        [System.ComponentModel.DataAnnotations.Display(Name = "Long Text")]
        LongText,
        [System.ComponentModel.DataAnnotations.Display(Name = "GPS Coordinates")]
        GeoCoordinate,
        [System.ComponentModel.DataAnnotations.Display(Name = "Email Address")]
        EmailAddress,
        /// <summary>
        /// Members have no explicit values, so URL, declared last, is 8.
        /// </summary>
        URL,
    }
}
