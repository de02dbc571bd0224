/*
 * Keeps a rolling 24-hour history of seven metrics in 5-minute slots keyed by slot number since
 * the Unix epoch. Each slot holds a running sum and a sample count per metric, so Series can
 * return averages. Add accumulates values, drops slots older than 288 slots and writes the whole
 * history to a per-profile CSV when a sample lands in a new slot. Load rebuilds an instance from
 * that CSV, reading each stored average as one sample.
 */
namespace NASBar
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    public class History
    {
        public const int Slots = 288;
        public const int SlotMinutes = 5;
        private const int N = 7;

        public enum M { Temp = 0, Cpu, Ram, Down, Up, WanDown, WanUp }

        /// <summary>
        /// The sums and counts dictionaries always hold the same keys; each array is indexed by M
        /// and has N entries.
        /// </summary>
        private readonly SortedDictionary<long, double[]> sums = new SortedDictionary<long, double[]>();
        private readonly SortedDictionary<long, int[]> counts = new SortedDictionary<long, int[]>();
        /// <summary>
        /// -1 means nothing has been saved or loaded yet; otherwise it holds the slot of the last
        /// save or load.
        /// </summary>
        private long lastSaved = -1L;
        private string profile = string.Empty;

        /// <summary>
        /// The demo's invented samples: kept in memory only, never written to a profile's file.
        /// </summary>
        public bool Demo;

        private string FilePath => Path.Combine(Settings.Dir, this.profile.Length == 0 ? "history.csv" : "history-" + this.profile + ".csv");

        /// <summary>
        /// A sample at 10:07 UTC falls 607 minutes into its day, so it goes into that day's slot
        /// 121 (607 / 5, truncated).
        /// </summary>
        public static long SlotOf(DateTime utc) => (long)((utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMinutes / SlotMinutes);

        /// <summary>
        /// This returns the slot's midpoint, start plus 2.5 minutes, converted to local time.
        /// </summary>
        public static DateTime TimeOf(long slot) => new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(slot * SlotMinutes + SlotMinutes / 2.0).ToLocalTime();

        public void Add(M m, double? v)
        {
            if (v.HasValue == false) return;
            if (double.IsNaN(v.Value)) return;
            this.Add(m, v.Value, DateTime.UtcNow);
        }

        public void Add(M m, double v, DateTime utc)
        {
            long slot = SlotOf(utc);
            double[] sums;
            int[] counts;
            if (this.sums.TryGetValue(slot, out sums) == false)
            {
                sums = new double[N];
                counts = new int[N];
                this.sums[slot] = sums;
                this.counts[slot] = counts;
            }
            else
            {
                counts = this.counts[slot];
            }

            sums[(int)m] += v;
            counts[(int)m]++;
            this.Trim(slot);
            // A save happens only when a sample's slot differs from the last saved one, so at most
            // one write normally occurs per 5-minute slot. The first sample only records its slot.
            if (this.lastSaved >= 0L && slot != this.lastSaved) this.Save();
            if (this.lastSaved < 0L) this.lastSaved = slot;
        }

        private void Trim(long now)
        {
            // This keeps slots now-287 through now, the same window that Series reads.
            List<long> old = this.sums.Keys.Where(k => k <= now - Slots).ToList();
            foreach (long key in old)
            {
                this.sums.Remove(key);
                this.counts.Remove(key);
            }
        }

        public double?[] Series(M m)
        {
            long now = SlotOf(DateTime.UtcNow);
            var result = new double?[Slots];
            for (int i = 0; i < Slots; i++)
            {
                // Index 0 is the oldest slot and index 287 the current one. Slots with no sample
                // for this metric stay null.
                long slot = now - (Slots - 1) + i;
                double[] s;
                if (this.sums.TryGetValue(slot, out s))
                {
                    int[] c = this.counts[slot];
                    if (c[(int)m] > 0)
                    {
                        result[i] = s[(int)m] / c[(int)m];
                    }
                }
            }

            return result;
        }

        public int Points(M m) => this.Series(m).Count(v => v.HasValue);

        public void Save()
        {
            if (this.Demo) return;
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                var sb = new StringBuilder();
                foreach (KeyValuePair<long, double[]> pair in this.sums)
                {
                    int[] c = this.counts[pair.Key];
                    sb.Append(pair.Key);
                    for (int i = 0; i < N; i++)
                    {
                        // Each row is the slot number followed by seven averages, written in
                        // invariant culture with up to three decimals and left empty where there
                        // was no sample.
                        sb.Append(';').Append(c[i] > 0 ? (pair.Value[i] / c[i]).ToString("0.###", CultureInfo.InvariantCulture) : string.Empty);
                    }

                    sb.Append('\n');
                }

                File.WriteAllText(this.FilePath, sb.ToString());
                this.lastSaved = SlotOf(DateTime.UtcNow);
            }
            catch { }
        }

        public static History Load(string profileId = "")
        {
            var h = new History();
            h.profile = profileId ?? string.Empty;
            string legacy = Path.Combine(Settings.Dir, "history.csv");
            // When a profile has no file of its own yet, the unprofiled history.csv is moved to
            // the profile's name. A failed move is ignored.
            if (h.profile.Length > 0 && File.Exists(h.FilePath) == false && File.Exists(legacy))
            {
                try { File.Move(legacy, h.FilePath); }
                catch { }
            }

            try
            {
                if (File.Exists(h.FilePath) == false) return h;
                long now = SlotOf(DateTime.UtcNow);
                foreach (string line in File.ReadAllLines(h.FilePath))
                {
                    string[] p = line.Split(';');
                    long slot;
                    // Rows with fewer than six fields or a non-numeric slot are skipped. Missing
                    // trailing columns leave those metrics empty.
                    if (p.Length < 6 || long.TryParse(p[0], out slot) == false) continue;
                    if (slot <= now - Slots) continue;
                    double[] s = new double[N];
                    int[] c = new int[N];
                    for (int i = 0; i < N && i + 1 < p.Length; i++)
                    {
                        double v;
                        if (double.TryParse(p[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        {
                            s[i] = v;
                            // A count of 1 makes the stored average act as a single sample, so
                            // later Adds to the same slot weigh it like one reading.
                            c[i] = 1;
                        }
                    }

                    h.sums[slot] = s;
                    h.counts[slot] = c;
                }

                // Setting lastSaved to the current slot means the next save waits until a sample
                // arrives in a later slot.
                h.lastSaved = now;
            }
            catch { }

            return h;
        }
    }
}
