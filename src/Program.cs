using System;
using System.Linq;

namespace ComPortCleaner
{
    internal class Program
    {
        static void Main(string[] args)
        {
            string kVid = null, kPid = null;
            string outPath = "output.reg";
            for (int i = 0; i < args.Length; i++)
            {
                // Only the switch name is lowercased; the value that follows keeps its original
                // case.
                var s = args[i].ToLower();
                if (s == "-o" && i + 1 < args.Length) outPath = args[++i];
                else if (s == "-vid" && i + 1 < args.Length) kVid = args[++i];
                else if (s == "-pid" && i + 1 < args.Length) kPid = args[++i];
            }

            Console.WriteLine("=================================================");
            Console.WriteLine("  DORVIVEX Device Management & RegGen Utility (v2.2)");
            Console.WriteLine("=================================================\n");

            var rawList = DeviceManager.GetDevices(ScanMode.UsbOnly, kVid, kPid);
            if (rawList.Count == 0) { Console.WriteLine("No devices found."); return; }

            // Connected devices come first, because true sorts after false when descending. Then
            // they are ordered by PCIROOT location, then by instance ID.
            var people = rawList
                .OrderByDescending(d => d.IsPresent)
                .ThenBy(d => d.SortLocation)
                .ThenBy(d => d.PnPDeviceID)
                .ToList();

            foreach (var d in people)
            {
                // "Phantom" marks a node whose status query failed, meaning it is not currently
                // connected.
                Console.WriteLine(string.Format("[{0}] {1} ({2})", d.ComPort, d.Name, d.IsPresent ? "Online" : "Phantom"));
                Console.WriteLine("   ID: " + d.PnPDeviceID);
                Console.WriteLine();
            }

            // Only connected devices are passed on; the generator then further narrows them to
            // FTDIBUS IDs. If none remain, only the deletions are written.
            var ftdi = people.Where(d => d.IsPresent).ToList();
            if (ftdi.Count > 0)
            {
                Console.WriteLine(string.Format("[Action] Generating {0} to {1}", ftdi.Count, outPath));
                RegGenerator.GenerateRegFile(ftdi, outPath);
                Console.WriteLine("[Success] Done.");
            }

            Console.WriteLine("\nFinished.");
        }
    }
}
