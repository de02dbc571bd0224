using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NASBar
{
    // Prevajanje: besedila v kodi so slovenska, Strings.En jih da v angleščini.
    public static class Loc
    {
        static bool? english;
        static Dictionary<string, string> toSl;

        // Jezik vmesnika se določi pred Settings.Load (statična polja že kličejo L), zato ga Loc prebere iz datoteke sam.
        public static bool English
        {
            get
            {
                if (english == null)
                {
                    string lang = "auto";
                    try
                    {
                        string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NASBar", "settings.json");
                        if (File.Exists(p)) lang = Json.GetStr(Json.Obj(Json.Parse(File.ReadAllText(p))), "Language") ?? "auto";
                    }
                    catch { }
                    Use(lang);
                }
                return english.Value;
            }
        }

        // "auto" = jezik sistema (slovenščina za sl, sicer angleščina), sicer koda jezika
        public static void Use(string language)
        {
            string code = string.IsNullOrEmpty(language) || language == "auto" ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : language;
            english = !code.StartsWith("sl", StringComparison.OrdinalIgnoreCase);
        }

        public static string L(string sl)
        {
            string en;
            return English && sl != null && Strings.En.TryGetValue(sl, out en) ? en : sl;
        }

        public static string Days(int n)
        {
            int r = n % 100;
            return L(r == 1 ? "dan" : r == 2 ? "dneva" : r == 3 || r == 4 ? "dnevi" : "dni");
        }

        // Ime, shranjeno v nastavitvah: privzeta imena se pokažejo v jeziku vmesnika, lastna ostanejo.
        public static string Shown(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return stored;
            if (English) return L(stored);
            if (toSl == null)
            {
                var d = new Dictionary<string, string>();
                foreach (var kv in Strings.En) if (!d.ContainsKey(kv.Value)) d[kv.Value] = kv.Key;
                toSl = d;
            }
            string sl;
            return toSl.TryGetValue(stored, out sl) ? sl : stored;
        }
    }
}
