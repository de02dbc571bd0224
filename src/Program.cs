using System;

namespace NASBar
{
    static class Program
    {
        // --console: vrstice dnevnika gredo tudi na standardni izhod
        public static bool Console;

        [STAThread]
        static void Main(string[] args)
        {
            Console = Array.IndexOf(args, "--console") >= 0;
        }
    }
}
