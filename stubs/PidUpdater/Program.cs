// Stand-in for the product's PidUpdater.exe, which applies what was downloaded. Each non-blank
// line of Updates.ini is a pending update; this one takes the first out of the file. It exits 1
// when nothing is pending, 5 when the update is SelfUpdater.exe (so that SelfUpdater exits and
// can be replaced), else 0.
using System;
using System.IO;
using System.Linq;

namespace PidUpdater
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !File.Exists(args[0]))
                return 1;

            string[]    pending = File.ReadAllLines(args[0]).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

            if (pending.Length == 0)
                return 1;

            File.WriteAllLines(args[0], pending.Skip(1));
            Console.WriteLine("PidUpdater: {0}", pending[0]);

            return pending[0] == "SelfUpdater.exe" ? 5 : 0;
        }
    }
}
