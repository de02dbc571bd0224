/*
 * Timestamps each message, keeps the newest ones in memory, appends them to a log file and can
 * echo them to the console.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace NASBar
{
    public static class Log
    {
        private static readonly object Gate = new object();
        public static readonly List<string> Lines = new List<string>();
        public static void Write(string msg)
        {
            string line = DateTime.Now.ToString(Loc.L("")) + "  " + msg;
            // Only the newest 60 entries are kept; at 61, RemoveRange(0, 1) drops the oldest.
            lock (Gate) { Lines.Add(line); if (Lines.Count > 60) Lines.RemoveRange(0, Lines.Count - 60);
               try { Directory.CreateDirectory(Settings.Dir); string p = Path.Combine(Settings.Dir, "log.txt");
                     // A file over 3,000,000 bytes is deleted, so the append below starts a fresh
                     // one.
                     if (File.Exists(p) && new FileInfo(p).Length > 3000000) File.Delete(p);
                     File.AppendAllText(p, line + Environment.NewLine, Encoding.UTF8); } catch { } }
            if (Program.LogToConsole) Console.WriteLine(line);
        }
    }
}
