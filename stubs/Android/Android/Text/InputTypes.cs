// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Text
{
    /// <summary>Kinds of text input.</summary>
    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 1,
        ClassNumber = 2,
        ClassPhone = 3,
        ClassDatetime = 4,
        MaskClass = 15,
        TextVariationUri = 16,
        TextVariationEmailAddress = 32,
        TextVariationEmailSubject = 48,
        TextVariationShortMessage = 64,
        TextVariationLongMessage = 80,
        TextVariationPersonName = 96,
        TextVariationPostalAddress = 112,
        TextVariationPassword = 128,
        TextVariationVisiblePassword = 144,
        TextVariationWebEditText = 160,
        TextVariationFilter = 176,
        TextVariationPhonetic = 192,
        TextVariationWebEmailAddress = 208,
        TextVariationWebPassword = 224,
        MaskVariation = 4080,
        NumberVariationPassword = 16,
        DatetimeVariationDate = 16,
        DatetimeVariationTime = 32,
        NumberFlagSigned = 4096,
        NumberFlagDecimal = 8192,
        TextFlagCapCharacters = 4096,
        TextFlagCapWords = 8192,
        TextFlagCapSentences = 16384,
        TextFlagAutoCorrect = 32768,
        TextFlagAutoComplete = 65536,
        TextFlagMultiLine = 131072,
        TextFlagImeMultiLine = 262144,
        TextFlagNoSuggestions = 524288,
        MaskFlags = 16773120,
    }
}
