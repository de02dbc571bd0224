/*
 * Wraps a JavaScriptSerializer for reading HTTP bodies as text, parsing JSON into dictionaries and
 * arrays, and pulling typed values out of them. Every accessor tolerates null and wrong types,
 * returning null, a fallback or false instead of throwing.
 */
namespace NASBar
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;

    public static class Json
    {
        /// <summary>
        /// The serializer is shared static state, with the length limit raised to int.MaxValue and
        /// a nesting limit of 100.
        /// </summary>
        private static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };

        /// <summary>
        /// The body is always decoded as UTF-8, whatever charset the response declares.
        /// </summary>
        public static async Task<string> ReadText(HttpResponseMessage resp)
        {
            byte[] bytes = await resp.Content.ReadAsByteArrayAsync();
            // strip UTF-8 BOM if present
            if (bytes.Length >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191)
            {
                return System.Text.Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            }

            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Blank or malformed text both give null, so callers cannot tell them apart.
        /// </summary>
        public static object Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                return S.DeserializeObject(text);
            }
            catch
            {
                return null;
            }
        }

        public static string Serialize(object o) => S.Serialize(o);

        /// <summary>
        /// Serializing a string yields a quoted JSON string literal with escapes.
        /// </summary>
        public static string Quote(string s) => Serialize(s);

        public static string Encode(object o) => Serialize(o);

        public static Dictionary<string, object> Obj(object o) => o as Dictionary<string, object>;

        public static object[] Arr(object o) => o as object[];

        public static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static Dictionary<string, object> GetObj(Dictionary<string, object> d, string key) => Obj(Get(d, key));

        public static object[] GetArr(Dictionary<string, object> d, string key) => Arr(Get(d, key));

        public static string Str(object o)
        {
            if (o == null) return null;
            string text = o as string;
            if (text != null) return text;
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        public static string GetStr(Dictionary<string, object> d, string key) => Str(Get(d, key));

        /// <summary>
        /// Numbers and booleans are widened to double, with true as 1. Strings are trimmed and
        /// parsed in invariant culture, so "1.5" works but "1,5" gives null.
        /// </summary>
        public static double? Num(object o)
        {
            if (o == null) return null;
            if (o is int) return (int)o;
            if (o is long) return (long)o;
            if (o is double) return (double)o;
            if (o is decimal) return (double)(decimal)o;
            if (o is float) return (float)o;
            if (o is bool) return (bool)o ? 1.0 : 0.0;
            string text = o as string;
            double n;
            if (text != null && double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return n;
            return null;
        }

        /// <summary>
        /// The fallback is used when the key is missing, the value is null or it cannot be read as
        /// a number.
        /// </summary>
        public static double GetNum(Dictionary<string, object> d, string key, double fallback = 0)
        {
            double? n = Num(Get(d, key));
            return n.HasValue ? n.Value : fallback;
        }

        /// <summary>
        /// Only a real boolean or the exact strings "true" and "1" count as true; "True" or a
        /// missing key give false.
        /// </summary>
        public static bool GetBool(Dictionary<string, object> d, string key)
        {
            object o = Get(d, key);
            if (o is bool) return (bool)o;
            string text = o as string;
            return text != null && (text == "true" || text == "1");
        }
    }
}
