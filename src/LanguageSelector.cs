/*
 * Picks one UI language code for the process from a fixed list of supported codes. The static
 * constructor fills the list and then calls Find, so the choice is made once and cached. Find
 * tries the current thread's full UI culture name, then its two-letter language name, and then
 * falls back to the first list entry. GetName only returns the cached result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller
{
    using System.Threading;

    public static class LanguageSelector
    {
        private static readonly List<string> LanguageList;  // All supported languages
        private static readonly string LanguageName;        // the best match for the current UI culture

        static LanguageSelector()
        {
            LanguageList = new List<string>();
            LanguageList.Add("en");
            LanguageList.Add("de");
            LanguageList.Add("es");
            LanguageList.Add("fr");
            LanguageList.Add("ja");
            LanguageList.Add("zh-CN");

            // Must run after the list is filled, and it runs only once, so later changes to
            // CurrentUICulture are not reflected by GetName.
            LanguageName = Find();
        }

        public static string GetName()
        {
            return LanguageName;
        }

        //
        // Find the match for the given name
        //
        private static string Lookup(string name)
        {
            string match = null;
            foreach (string lang in LanguageList)
            {
                if (!string.IsNullOrEmpty(lang) &&
                    !string.IsNullOrEmpty(name) &&
                    (string.Compare(lang, name, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    // Returns the caller's spelling rather than the list entry, because the
                    // comparison ignores case.
                    match = name;
                    break;
                }
            }

            return match;
        }

        //
        // Find the best match of current UI culture
        //
        private static string Find()
        {
            // For example, de-DE misses on its full name and matches on de, while pt-BR misses
            // both lookups and falls back to en.
            var current = Thread.CurrentThread.CurrentUICulture;

            // try specific name first
            var match = Lookup(current.Name);
            if (match != null)
            {
                return match;
            }

            // then language name
            match = Lookup(current.TwoLetterISOLanguageName);
            if (match != null)
            {
                return match;
            }

            // finally, the fall-back language
            if (LanguageList.Count > 0)
            {
                match = LanguageList[0];
            }
            else
            {
                match = "en";
            }

            return match;
        }
    }
}
