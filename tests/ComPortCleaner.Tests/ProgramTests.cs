/*
 * Runs the tool's entry point and its public methods against a fixed set of devices, then checks
 * the printed listing and the generated registry file. The command-line tests parse the UTF-16
 * .reg output and check that connected FTDI ports are renumbered from COM4 upward, with the unused
 * numbers deleted. GenerateRegFile is also called directly with a phantom port and a non-FTDI
 * node, to show that only deletions are written then. Tests that write a file delete it after
 * reading it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ComPortCleaner.Tests
{
    // The devices come from tests/ComPortCleaner.Tests/devices.txt through the stand-in in stubs/,
    // as the README's test command sets them up. One class, so that Console is never shared.
    public class ProgramTests
    {
        /// <summary>
        /// Swaps Console.Out for a StringWriter and invokes the assembly's entry point by
        /// reflection, with args as its single string[] argument, then returns everything it
        /// printed. The finally block restores the previous writer even when the invocation throws,
        /// so later output is not swallowed.
        /// </summary>
        private static string Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { typeof(DeviceManager).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        private static string TempFile()
        {
            // A GUID in "N" format (32 hex digits, no dashes) gives every call a distinct path, so
            // tests do not collide on one file.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".reg");
        }

        private static int Count(string text, string part)
        {
            // Splitting on part gives one more piece than there are non-overlapping matches: for
            // example, "a,b,c" split on "," gives 3 pieces, so 2 occurrences.
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        /// <summary>
        /// Requires the line built from format to appear exactly times times for each n from from
        /// to to inclusive, and the n = to + 1 line to be absent, so the range stops at its upper
        /// bound. With 6, 30, 2, COM6 to COM30 must each appear twice and COM31 not at all.
        /// </summary>
        private static void AssertDeleted(string reg, string format, int from, int to, int times)
        {
            for (int n = from; n <= to; n++) Assert.Equal(times, Count(reg, string.Format(format, n)));
            Assert.Equal(0, Count(reg, string.Format(format, to + 1)));
        }

        [Fact]
        public void Listing_PrintsConnectedFirstThenByLocationThenById()
        {
            string path = TempFile();
            // Keeps only the device header lines, which end in (Online) or (Phantom), and their ID
            // lines, after trimming the \r that splitting on \n alone leaves behind.
            var lines = Run("-VID", "0403", "-o", path).Split('\n').Select(l => l.TrimEnd('\r'))
                .Where(l => l.StartsWith("   ID: ") || l.EndsWith("(Online)") || l.EndsWith("(Phantom)"));
            File.Delete(path);

            // E has no location path, so it sorts first; the FTDIBUS ports take their parents'
            // PCIROOT paths, and B's comes after its ACPI path.
            Assert.Equal(new[]
            {
                "[N/A] USB Serial Converter (Online)", @"   ID: USB\VID_0403&PID_6014\E",
                "[COM9] USB Serial Port (COM9) (Online)", @"   ID: FTDIBUS\VID_0403+PID_6015+AA\0000",
                "[N/A] USB Serial Converter (Online)", @"   ID: USB\VID_0403&PID_6015\A",
                "[COM7] USB Serial Port (COM7) (Online)", @"   ID: FTDIBUS\VID_0403+PID_6001+BA\0000",
                "[N/A] USB Serial Converter (Online)", @"   ID: USB\VID_0403&PID_6001\B",
                "[COM5] USB Serial Port (COM5) (Phantom)", @"   ID: FTDIBUS\VID_0403+PID_6001+CA\0000",
            }, lines);

            // With a VID that no device has, the tool prints "No devices found." and creates no
            // file at the -o path.
            string none = TempFile();
            Assert.Contains("No devices found.", Run("-vid", "FFFF", "-o", none));
            Assert.False(File.Exists(none));
        }

        [Fact]
        public void RegFile_RenumbersConnectedFtdiPortsFromCom4()
        {
            string path = TempFile();
            Run("-vid", "0403", "-o", path);
            byte[] bytes = File.ReadAllBytes(path);
            File.Delete(path);
            Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2));
            // Skips the two-byte UTF-16 little-endian byte order mark checked above, decodes the
            // rest, and turns CRLF into LF so that the expected strings can use \n.
            string reg = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2).Replace("\r\n", "\n");
            Assert.StartsWith("Windows Registry Editor Version 5.00\n", reg);

            string[] ids = { @"FTDIBUS\VID_0403+PID_6015+AA\0000", @"FTDIBUS\VID_0403+PID_6001+BA\0000" };
            for (int i = 0; i < ids.Length; i++)
            {
                // Ports are numbered in listing order from COM4: the AA port, listed as COM9,
                // becomes COM4, and the BA port, listed as COM7, becomes COM5. The phantom CA port
                // gets no number.
                int port = 4 + i;
                // Each such value must appear twice, once under each of the two control sets
                // checked in the loop below.
                Assert.Equal(2, Count(reg, string.Format("\"COM{0}:\"=\"9600,n,8,1\"\n", port)));
                foreach (var set in new[] { "CurrentControlSet", "ControlSet001" })
                {
                    Assert.Contains(string.Format("[HKEY_LOCAL_MACHINE\\SYSTEM\\{0}\\Enum\\{1}]\n\"FriendlyName\"=\"USB Serial Port (COM{2})\"\n", set, ids[i], port), reg);
                    Assert.Contains(string.Format("[HKEY_LOCAL_MACHINE\\SYSTEM\\{0}\\Enum\\{1}\\Device Parameters]\n\"PortName\"=\"COM{2}\"\n", set, ids[i], port), reg);
                }
                // The expected path uses the ID's middle segment in lower case, so
                // VID_0403+PID_6015+AA becomes vid_0403+pid_6015+aa. Every doubled backslash here
                // is a C# escape of a .reg escape.
                Assert.Equal(2, Count(reg, string.Format("\"COM{0}\"=\"\\\\\\\\?\\\\ftdibus#{1}#0000#{{86e0d1e0-8089-11d0-9ce4-08003e301f73}}\"\n", port, ids[i].Split('\\')[1].ToLower())));
                // The VCP index is the zero-based position i, while the COM number is 4 + i.
                Assert.Contains(string.Format("\"\\\\Device\\\\VCP{0}\"=\"COM{1}\"\n", i, port), reg);
            }
            Assert.Equal(2, Count(reg, "\"ComDB\"=hex:1f,00,00,00,00,00,00,00,00,00,00,00,00,00,00,00,00,00,00,00,00,00,\\\n  00,00,00,00,00,00,00,00,00,00\n"));
            // With COM4 and COM5 taken, COM deletions run from 6 to 30 in both control sets. VCP
            // deletions start at index 2, after VCP0 and VCP1, run to 25, and appear once.
            AssertDeleted(reg, "\"COM{0}:\"=-\n", 6, 30, 2);
            AssertDeleted(reg, "\"COM{0}\"=-\n", 6, 30, 2);
            AssertDeleted(reg, "\"\\\\Device\\\\VCP{0}\"=-\n", 2, 25, 1);
        }

        [Fact]
        public void GetDevices_AllKeepsTheNodesThatUsbOnlyLeavesOut()
        {
            var all = DeviceManager.GetDevices(ScanMode.All);
            var usb = DeviceManager.GetDevices(ScanMode.UsbOnly).Select(d => d.PnPDeviceID);

            Assert.Equal(10, all.Count);
            // UsbOnly must return the same IDs in the same order as All, with the ACPI- and
            // ROOT-prefixed ones left out.
            Assert.Equal(all.Select(d => d.PnPDeviceID).Where(id => !id.StartsWith("ACPI") && !id.StartsWith("ROOT")), usb);
            // A node with no name and a PortName that is not a COM port.
            var lpt = all.Single(d => d.PnPDeviceID == @"ROOT\PORTS\0000");
            Assert.Equal("Unknown Device", lpt.Name);
            Assert.Equal("N/A", lpt.ComPort);
        }

        [Fact]
        public void GetDevices_VidAndPidMatchAsCaseInsensitiveSubstrings()
        {
            // VID_046D matches "04" too, but its PID does not match "60".
            var ids = DeviceManager.GetDevices(ScanMode.UsbOnly, "04", "60").Select(d => d.PnPDeviceID);
            // Six USB devices match both substrings, and every one of them carries VID_0403.
            Assert.Equal(6, ids.Count());
            Assert.All(ids, id => Assert.Contains("VID_0403", id));

            var ch340 = Assert.Single(DeviceManager.GetDevices(ScanMode.UsbOnly, "1a86", "7523"));
            Assert.Equal("Gerät für serielle Übertragung (COM6)", ch340.Name);
            Assert.Equal("COM6", ch340.ComPort);
        }

        [Fact]
        public void GenerateRegFile_DropsPhantomAndNonFtdiDevicesAndThenWritesOnlyDeletions()
        {
            // The FTDI port is dropped for being absent and the USB node for not being under
            // FTDIBUS, which leaves no port to renumber.
            var devices = new List<USBSerialDeviceInfo>
            {
                new USBSerialDeviceInfo { PnPDeviceID = @"FTDIBUS\VID_0403+PID_6001+CA\0000", IsPresent = false },
                new USBSerialDeviceInfo { PnPDeviceID = @"USB\VID_0403&PID_6001\B", IsPresent = true },
            };
            string path = TempFile();
            RegGenerator.GenerateRegFile(devices, path);
            string reg = File.ReadAllText(path, Encoding.Unicode);
            File.Delete(path);

            // With no port numbered, no 9600 settings or Enum keys are written, and deletions
            // start at COM4 and VCP0.
            Assert.DoesNotContain("9600", reg);
            Assert.DoesNotContain("Enum", reg);
            Assert.Equal(2, Count(reg, "\"ComDB\"=hex:07,00,"));
            AssertDeleted(reg, "\"COM{0}:\"=-", 4, 30, 2);
            AssertDeleted(reg, "\"\\\\Device\\\\VCP{0}\"=-", 0, 25, 1);
        }
    }
}
