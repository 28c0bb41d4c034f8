/*
 * Parses command-line options, lists the USB-related devices that DeviceManager finds with their
 * COM port and presence, and passes the present ones to RegGenerator to write a .reg file. Devices
 * print present-first, then by PCIROOT location path, then by device ID, and this same order
 * decides the COM numbering in the file.
 */
using System;
using System.Linq;

namespace ComPortCleaner
{
    internal class Program
    {
        static void Main(string[] args)
        {
            string vid = null, pid = null;
            string outPath = "output.reg";
            for (int i = 0; i < args.Length; i++)
            {
                // Flags match case-insensitively, and ++i skips the value that follows a flag. A
                // flag given as the last argument is ignored, and so is any unknown argument.
                var s = args[i].ToLower();
                if (s == "-o" && i + 1 < args.Length) outPath = args[++i];
                else if (s == "-vid" && i + 1 < args.Length) vid = args[++i];
                else if (s == "-pid" && i + 1 < args.Length) pid = args[++i];
            }

            Console.WriteLine("=================================================");
            Console.WriteLine("  DORVIVEX Device Management & RegGen Utility (v2.2)");
            Console.WriteLine("=================================================\n");

            var rawList = DeviceManager.GetDevices(ScanMode.UsbOnly, vid, pid);
            if (rawList.Count == 0) { Console.WriteLine("No devices found."); return; }

            // True sorts after false, so descending puts present devices first. Devices with no
            // PCIROOT path have an empty SortLocation and sort ahead of devices that have one.
            var sorted = rawList
                .OrderByDescending(d => d.IsPresent)
                .ThenBy(d => d.SortLocation)
                .ThenBy(d => d.PnPDeviceID)
                .ToList();

            foreach (var d in sorted)
            {
                Console.WriteLine(string.Format("[{0}] {1} ({2})", d.ComPort, d.Name, d.IsPresent ? "Online" : "Phantom"));
                Console.WriteLine("   ID: " + d.PnPDeviceID);
                Console.WriteLine();
            }

            // The count printed includes every present device, although the generator numbers only
            // the FTDIBUS ones.
            var connected = sorted.Where(d => d.IsPresent).ToList();
            if (connected.Count > 0)
            {
                Console.WriteLine(string.Format("[Action] Generating {0} to {1}", connected.Count, outPath));
                RegGenerator.GenerateRegFile(connected, outPath);
                Console.WriteLine("[Success] Done.");
            }

            Console.WriteLine("\nFinished.");
        }
    }
}
