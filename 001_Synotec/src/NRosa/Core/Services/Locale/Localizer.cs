using System;
using System.Collections.Generic;

namespace NRosa.Core.Services.Locale
{
    /// <summary>
    /// The translations of a form: for each locale, texts by id. A text id may carry a form after
    /// ';' ("q1;long", "q1;short", "q1;image"...): a missing long form falls back to the plain
    /// text, a missing short form to the long one and then the plain one. A text missing in a
    /// locale is taken from the default locale. Setting another locale tells every registered
    /// Localizable.
    /// </summary>
    public class Localizer
    {
        private readonly List<string> _locales = new List<string>();
        private readonly Dictionary<string, Dictionary<string, string>> _texts = new Dictionary<string, Dictionary<string, string>>();
        private readonly List<Localizable> _localizables = new List<Localizable>();
        private string _defaultLocale;
        private string _locale;

        /// <summary>
        /// Adds a locale (once).
        /// </summary>
        public void AddAvailableLocale(string locale)
        {
            if (locale == null || _locales.Contains(locale))
            {
                return;
            }
            _locales.Add(locale);
            _texts[locale] = new Dictionary<string, string>();
        }

        private bool HasLocale(string locale)
        {
            return locale != null && _locales.Contains(locale);
        }

        public string[] GetAvailableLocales()
        {
            return _locales.ToArray();
        }

        public string GetDefaultLocale()
        {
            return _defaultLocale;
        }

        /// <summary>
        /// The locale must be available; it also becomes the current locale when none is set.
        /// </summary>
        public void SetDefaultLocale(string locale)
        {
            if (!HasLocale(locale))
            {
                throw new ArgumentException("Locale '" + locale + "' is not available", nameof(locale));
            }
            _defaultLocale = locale;
            if (_locale == null)
            {
                _locale = locale;
            }
        }

        /// <summary>
        /// The current locale, or null when none is set.
        /// </summary>
        public string GetLocale()
        {
            return _locale;
        }

        /// <summary>
        /// Switches to the locale and tells the registered Localizables. A locale the form does
        /// not have is ignored (the current one stays), as is the current one.
        /// </summary>
        public void SetLocale(string locale)
        {
            if (!HasLocale(locale) || locale == _locale)
            {
                return;
            }
            _locale = locale;
            foreach (Localizable l in _localizables.ToArray())
            {
                l.LocaleChanged(locale, this);
            }
        }

        public void RegisterLocalizable(Localizable l)
        {
            if (l != null && !_localizables.Contains(l))
            {
                _localizables.Add(l);
            }
        }

        /// <summary>
        /// Stores the text of an id (with its form, as "q1;long") in an available locale.
        /// </summary>
        public void SetLocaleText(string locale, string textId, string text)
        {
            if (!HasLocale(locale))
            {
                throw new ArgumentException("Locale '" + locale + "' is not available", nameof(locale));
            }
            _texts[locale][textId] = text;
        }

        /// <summary>
        /// The text of the id in the locale, as stored (no formula or argument replaced): the
        /// form's fallbacks apply, then the default locale. Null when there is none.
        /// </summary>
        public string GetRawText(string locale, string textId)
        {
            if (textId == null)
            {
                return null;
            }
            return Lookup(locale, textId) ?? (locale != _defaultLocale ? Lookup(_defaultLocale, textId) : null);
        }

        private string Lookup(string locale, string textId)
        {
            if (locale == null || !_texts.TryGetValue(locale, out Dictionary<string, string> texts))
            {
                return null;
            }
            foreach (string id in Candidates(textId))
            {
                if (texts.TryGetValue(id, out string text))
                {
                    return text;
                }
            }
            return null;
        }

        private static IEnumerable<string> Candidates(string textId)
        {
            yield return textId;
            int sep = textId.LastIndexOf(';');
            if (sep < 0)
            {
                yield break;
            }
            string id = textId.Substring(0, sep);
            string form = textId.Substring(sep + 1);
            if (form == "short")
            {
                yield return id + ";long";
                yield return id;
            }
            else if (form == "long")
            {
                yield return id;
            }
        }
    }
}
