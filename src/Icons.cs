using System;
using System.Collections.Generic;
using System.Drawing;

namespace NASBar
{
    /// <summary>
    /// Ikone iz pisave Segoe (Fluent Icons ali MDL2 Assets). Kjer te pisave ni (Mono na Linuxu),
    /// nariše podoben znak iz navadne pisave, neznano ikono pa kot piko.
    /// </summary>
    public static class Icons
    {
        static readonly string Family = Fonts.Installed("Segoe Fluent Icons") ? "Segoe Fluent Icons" : Fonts.Installed("Segoe MDL2 Assets") ? "Segoe MDL2 Assets" : null;
        static readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();
        static readonly StringFormat Center = new StringFormat(StringFormat.GenericTypographic)
        { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip };

        // nadomestni znaki za kode, ki jih uporablja program (koda, znak)
        static readonly Dictionary<char, string> Fallback = new Dictionary<char, string>();
        static Icons()
        {
            const string map = "\uE701◎\uE706☀\uE708☾\uE70D▾\uE70E▴\uE70F✎\uE710+\uE711✕\uE713⚙\uE71A■\uE721⚲\uE722◉\uE72C↻\uE72E▣" +
                               "\uE738−\uE73E✓\uE749▥\uE753☁\uE768▶\uE769‖\uE76C▸\uE774⊕\uE77B☺\uE7B8▦\uE7BA⚠\uE7E8⊙\uE7F4▭" +
                               "\uE7F8⌨\uE80F⌂\uE81C↺\uE839⇆\uE83D◈\uE896↓\uE8A7↗\uE8B7▤\uE8EA☎\uE8FD≡\uE946i\uE977▭\uE9CA°" +
                               "\uEA80☼\uEC4A◔\uEDA2▤";
            for (int i = 0; i + 1 < map.Length; i += 2) Fallback[map[i]] = map[i + 1].ToString();
        }

        /// <summary>Ikona glyph, sredinsko v r; sizePx je že pomnožen s skaliranjem.</summary>
        public static void Draw(Graphics g, string glyph, RectangleF r, float sizePx, Color c)
        {
            if (string.IsNullOrEmpty(glyph) || sizePx <= 0) return;
            bool pua = glyph[0] >= '\uE000' && glyph[0] <= '\uF8FF';
            string text = glyph, family = Family;
            if (!pua || family == null)
            {
                family = null;
                if (pua && !Fallback.TryGetValue(glyph[0], out text)) text = "•";
            }
            using (var b = new SolidBrush(c))
                g.DrawString(text, Get(family, family == null ? sizePx * 0.9f : sizePx), b, r, Center);
        }

        static Font Get(string family, float px)
        {
            string key = (family ?? "") + "|" + Math.Round(px * 2) / 2;
            if (!cache.TryGetValue(key, out var f))
                cache[key] = f = family != null ? new Font(family, px, GraphicsUnit.Pixel)
                                                : new Font(Fonts.UiFamily(false), px, GraphicsUnit.Pixel);
            return f;
        }
    }
}
