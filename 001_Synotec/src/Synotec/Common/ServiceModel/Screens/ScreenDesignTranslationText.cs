/*
 * Stores one piece of screen text per language code, with "eng" as the default and fallback. The
 * splitting constructor parses a compact "default|lang:text|lang:text" string into entries.
 * GetAllTranslations writes the same format back, omitting empty non-default translations.
 * GetDefaultText and GetTranslationText read entries, while SetDefaultText updates or creates the
 * default entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common.Utils;
using ServiceStack;

namespace Synotec.Common.ServiceModel.Screens
{
    // Dictionary--key=3 letter ISO Language code, value=text of key
    public class ScreenDesignTranslationText : Dictionary<string, string>
    {
        public const string DEFAULTLANG = "eng";

        public ScreenDesignTranslationText(){}

        /// <summary>
        /// Example: "Hi|fra:Salut|DEU:Hallo" gives eng="Hi", fra="Salut" and deu="Hallo". With
        /// shouldSplit false, the whole string, pipes included, becomes the eng value.
        /// </summary>
        public ScreenDesignTranslationText(string defaultText, bool shouldSplit = true)
        {
            // Null or empty input skips splitting and lands on the final Add, giving eng an empty
            // string.
            if (shouldSplit && defaultText.HasValue() && defaultText.Contains('|')) {
                var texts = defaultText.Split('|');
                for (int i = 0; i < texts.Count(); i++){
                    // The first segment is always the default text, even if it is empty or looks
                    // like "lang:text".
                    if (i == 0) {
                        this.Add(DEFAULTLANG, texts[i]);
                        continue;
                    }

                    // Splits only at the first colon, so "fra:a:b" stores "a:b". A segment without
                    // a colon is dropped.
                    var langtext = texts[i].SplitOnFirst(':');
                    if (langtext.Length > 1){
                        // Add throws ArgumentException on a repeated key, for example "x|eng:y" or
                        // the same language twice, because keys are lowercased first.
                        this.Add(langtext[0].ToLower(), langtext[1].HasValue() ? langtext[1] : string.Empty);
                    }
                }
                return;
            }

            this.Add(DEFAULTLANG, defaultText ?? string.Empty);
        }

        public string GetDefaultText()
        {
            // Returns an empty string when eng is missing or null, so callers never receive null
            // from this method.
            if (!ContainsKey(DEFAULTLANG) || this[DEFAULTLANG] == null) return string.Empty;
            return this[DEFAULTLANG];
        }

        public void SetDefaultText(string text)
        {
            if (ContainsKey(DEFAULTLANG)) {
                this[DEFAULTLANG] = text;
            } else {
                this.Add(DEFAULTLANG, text);
            }
        }

        public string GetTranslationText(string language)
        {
            if (ContainsKey(language)) return this[language];
            // Throws KeyNotFoundException when neither the requested language nor eng is present.
            // Language lookup is case-sensitive, unlike the lowercasing done while parsing.
            return this[DEFAULTLANG]; // Return default language as a fallback
        }

        public string GetAllTranslations()
        {
            // An empty dictionary produces an empty string.
            if (this.Count() == 0) return string.Empty;
            // With a single entry, only the eng value is returned. A lone non-eng entry therefore
            // yields an empty string.
            if (this.Count() == 1) return GetDefaultText();

            var outputs = new List<string>();
            // Segments follow the dictionary's enumeration order; eng is not explicitly placed
            // first, which the parser expects.
            foreach (var translation in this)
            {
                if (translation.Key == DEFAULTLANG){
                    outputs.Add(translation.Value);
                }else if(translation.Value.HasValue()){
                    outputs.Add(string.Join(":", translation.Key, translation.Value));
                }
            }
            return string.Join("|", outputs);
        }
    }
}
