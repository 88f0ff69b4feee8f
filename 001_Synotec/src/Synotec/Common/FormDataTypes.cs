/*
 * Defines the vocabularies that describe form elements: how an element binds to stored data, what
 * kind of value it captures, and which entry-level and form-level built-in values can be inserted
 * into output. Each built-in enum pairs a short uppercase token with a Display name and a
 * Description. The token is what ToString yields, while the other two give a friendly label and
 * help text. Per the Descriptions, entry values come from the device clock or the server clock,
 * and form values describe the form version being filled.
 */
using System;

namespace Synotec.Common
{
    /// <summary>
    /// Has the same three members in the same order as FormDesignDataSourceBindType, so a cast
    /// between the two keeps None, Upsert and Delete aligned. Reordering either enum breaks that
    /// match.
    /// </summary>
    public enum FormElementBindType
    {        
        None,
        Upsert,
        Delete
    }
    /// <summary>
    /// Lists the kinds of value a form element holds. Members have no explicit values, so each
    /// integer is its position: Text is 0 and Long, declared last, is 24. Inserting a member above
    /// another shifts every later number.
    /// </summary>
    public enum FormElementType
    { 
        Text,
        Integer,
        Decimal,
        Date,
        Time,
        DateTime,
        SelectOne,
        SelectMulti,
        Boolean,
        GeoPoint,
        Barcode,
        Image,
        Video,
        Audio,
        RepeatGroup,
        Group,
        Hidden,
        Step,
        Action,
        Nfc,
        Internal,
        File,
        Rest,
        FormTask,
        Long,
    }

    /// <summary>
    /// Holds values taken from a single entry. The time tokens come in local and UTC pairs, and
    /// their Descriptions separate device-clock values (start and complete) from server-clock
    /// values (received).
    /// </summary>
    public enum FormEntryBuiltIn
    {
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry Latitude", Description = "Inserts the GPS latitude (in decimal degrees) of the user when completing the entry")]
        COMPLETELAT,
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry Longitude", Description = "Inserts the GPS longitude (in decimal degrees) of the user when completing the entry")]
        COMPLETELON,
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry Map", Description = "When used in plain text, returns the longitude and latitude of the user when the entry was captured. When used in a Word or Excel template, inserts a static map image for the GPS co-ordinates of the user when completing the entry")]
        COMPLETEMAP,
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry Complete Time", Description = "Date and time that entry was completed on the user's device. This is a device time and may be inaccurate if the device is not reliable at keeping time.")]
        COMPLETETIME,
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry Complete Time in UTC", Description = "Date and time in UTC that entry was completed on the user's device. This is a device time and may be inaccurate if the device is not reliable at keeping time.")]
        COMPLETETIMEUTC,
        /// <summary>
        /// The two GUID forms differ only in hyphens. A GUID printed with its four hyphen
        /// separators is 36 characters, and dropping them leaves 32 hex digits.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry GUID (no hyphens)", Description = "Inserts the unique 32 character identifier string of this entry without hyphen separators. The identifier string is unique across all Forms and all entries.")]
        ENTRYGUID,
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry GUID (hyphens)", Description = "Inserts the unique 36 character identifier string of this entry, including hyphen separators. The identifier string is unique across all Forms and all entries.")]
        ENTRYGUIDFULL,
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry Number", Description = "Inserts the integer number of this entry. Essentially this is the incremental counter number of all entries for this Form. The number is unique across all versions of the Form.")]
        ENTRYID,
        /// <summary>
        /// ITEMNO is zero based per its Description, so the first repeated item yields 0 and the
        /// third yields 2.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Item Number", Description = "Inserts the current zero based item number when processing repeat sections")]
        ITEMNO,
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry Received Time", Description = "Date and time that the entry was successfully uploaded/synced to the server. The date and time is calculated on the server.")]
        RECEIVEDTIME,
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry Received Time in UTC", Description = "Date and time in UTC that the entry was successfully uploaded/synced to the server. The date and time is calculated on the server.")]
        RECEIVEDTIMEUTC,
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry Start Time", Description = "Date and time that entry was started on the user's device. This is a device time and may be inaccurate if the device is not reliable at keeping time.")]
        STARTTIME,
        [System.ComponentModel.DataAnnotations.Display(Name = "Entry Start Time in UTC", Description = "Date and time in UTC that entry was started on the user's device. This is a device time and may be inaccurate if the device is not reliable at keeping time.")]
        STARTTIMEUTC
    }
    /// <summary>
    /// Sets the output shape for an entry. Raw is declared first, so an unset FormEntryFormat value
    /// is Raw.
    /// </summary>
    [Translatable]
    public enum FormEntryFormat
    {
        Raw,
        Rich,
        Flat
    }
    /// <summary>
    /// Holds values describing the form itself rather than one entry. Per their Descriptions, the
    /// GUID tokens are tied to one form version, whereas ENTRYID above counts across versions.
    /// </summary>
    public enum FormScreenBuiltIn
    {
        [System.ComponentModel.DataAnnotations.Display(Name = "Form GUID (no hyphens)", Description = "Inserts the unique 32 character identifier string of this Form without hyphen separators. The identifier string is specific to this Form version")]
        FORMGUID,
        [System.ComponentModel.DataAnnotations.Display(Name = "Form GUID (with hyphens)", Description = "Inserts the unique 32 character identifier string of this Form including hyphen separators. The identifier string is specific to this Form version")]
        FORMGUIDFULL,
        [System.ComponentModel.DataAnnotations.Display(Name = "Form Version", Description = "Inserts the current Form version number")]
        FORMVERSION,
        [System.ComponentModel.DataAnnotations.Display(Name = "Form Title", Description = "Inserts the current Form Title")]
        FORMTITLE,
        [System.ComponentModel.DataAnnotations.Display(Name = "Form External ID", Description = "Inserts the External ID of the current Form")]
        FORMEXTERNALID
    }
}
