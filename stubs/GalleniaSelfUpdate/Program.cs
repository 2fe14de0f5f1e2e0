// Stand-in for the product's GalleniaSelfUpdate.exe, which downloads ("r", "d") and uploads ("u")
// through the product's update server. This one talks to no server: it names what it was asked
// to do and exits 0.
using System;

namespace GalleniaSelfUpdate
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3 || (args[0] != "r" && args[0] != "d" && args[0] != "u"))
            {
                Console.WriteLine("Usage: GalleniaSelfUpdate.exe r|d|u \"Updates.ini\" \"luclient.ini\"");
                return 1;
            }

            Console.WriteLine("GalleniaSelfUpdate {0}: {1} {2}", args[0], args[1], args[2]);
            return 0;
        }
    }
}
