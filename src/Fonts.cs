using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace NASBar
{
    /// <summary>
    /// Pisave okna v pikslih × skaliranje, shranjene za ponovno rabo (nihče jih ne sprosti sproti).
    /// Kjer Segoe UI ni nameščen (Mono na Linuxu), vzame privzeto pisavo brez serifov.
    /// </summary>
    public class Fonts
    {
        static string[] installed;
        readonly float scale;
        readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();

        public Fonts(float scale) { this.scale = scale; }

        public static bool Installed(string family)
        {
            if (installed == null)
                try { using (var c = new InstalledFontCollection()) installed = c.Families.Select(f => f.Name).ToArray(); }
                catch { installed = new string[0]; }
            return installed.Contains(family, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Družina za besedilo: Segoe UI (Semibold), sicer privzeta brez serifov.</summary>
        public static FontFamily UiFamily(bool semibold)
            => semibold && Installed("Segoe UI Semibold") ? new FontFamily("Segoe UI Semibold")
             : Installed("Segoe UI") ? new FontFamily("Segoe UI") : FontFamily.GenericSansSerif;

        /// <summary>size v logičnih pikslih (100 %); semibold brez Segoe UI Semibold postane krepko.</summary>
        public Font Get(float size, bool bold = false, bool semibold = false)
        {
            string key = size + "|" + bold + "|" + semibold;
            if (cache.TryGetValue(key, out var f)) return f;
            var family = UiFamily(semibold);
            bool fakeSemi = semibold && !Installed("Segoe UI Semibold");
            var style = bold || fakeSemi ? FontStyle.Bold : FontStyle.Regular;
            if (!family.IsStyleAvailable(style)) style = FontStyle.Regular;
            return cache[key] = new Font(family, Math.Max(1f, size * scale), style, GraphicsUnit.Pixel);
        }
    }
}
