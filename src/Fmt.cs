/*
 * Turns byte counts, speeds, milliseconds, percentages, uptimes and clock times into short display
 * strings using the culture current when the class was first used.
 */
namespace NASBar
{
    using System;
    using System.Globalization;

    public static class Fmt
    {
        /// <summary>
        /// The culture is captured once, so later culture changes on the thread are not reflected.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.CurrentCulture;

        public static string Bytes(double v)
        {
            if (double.IsNaN(v) || v < 0.0) return "–";
            string[] units = new string[] { "B", "kB", "MB", "GB", "TB", "PB" };
            int i = 0;
            // The steps are decimal (1000), not 1024, and stop at PB. For 1,536,000 the value
            // becomes 1.536 with index 2, and the "0.00" format gives "1.54 MB".
            while (v >= 1000.0 && i < units.Length - 1)
            {
                v /= 1000.0;
                i++;
            }

            if (i == 0) return ((int)v).ToString(C) + " B";
            string fmt = v >= 100.0 ? "0" : v >= 10.0 ? "0.0" : "0.00";
            return v.ToString(fmt, C) + " " + units[i];
        }

        public static string Speed(double v) => Bytes(v) + "/s";

        /// <summary>
        /// Math.Round uses banker's rounding, so 2.5 ms shows as "2 ms".
        /// </summary>
        public static string Ms(double v) => (v < 1.0 ? "<1 ms" : ((int)Math.Round(v)).ToString(C) + " ms");

        public static string Percent(double v) => ((int)Math.Round(v)).ToString(C) + " %";

        /// <summary>
        /// Only the largest whole unit is shown: 90,000 s gives 1 day and 7,200 s gives "2 h".
        /// Anything under a minute, including zero or negative input, shows "1 min".
        /// </summary>
        public static string UptimeShort(int seconds)
        {
            int days = seconds / 86400;
            if (days >= 1) return days.ToString(C) + " " + DayWord(days);
            int hours = seconds / 3600;
            if (hours >= 1) return hours.ToString(C) + " h";
            return Math.Max(1, seconds / 60).ToString(C) + " min";
        }

        public static string DayWord(int n) => Loc.Days(n);

        public static string Time(DateTime d) => d.ToString("HH:mm:ss", C);
    }
}
