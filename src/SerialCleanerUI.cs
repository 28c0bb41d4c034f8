/*
 * Enumerates every device node that SetupAPI knows of, present or not, and filters the nodes by
 * instance ID. For each kept node it gathers the COM port name, friendly name, presence and
 * location paths into a USBSerialDeviceInfo record. RegGenerator then turns the present FTDIBUS
 * records into registry text that numbers them from COM4 in list order. It writes matching entries
 * into the Ports, Enum, COM Name Arbiter and SERIALCOMM keys. GetDevices owns the device info set
 * for the whole scan, and the helpers that read its entries run only while it is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ComPortCleaner
{
    public class USBSerialDeviceInfo
    {
        public string Name;
        public string ComPort;
        public string PnPDeviceID;
        public List<string> LocationPaths = new List<string>();
        public bool IsPresent;

        /// <summary>
        /// Returns the first location path that begins with PCIROOT, in any case. It returns an
        /// empty string when no path does, which includes an empty LocationPaths.
        /// </summary>
        public string SortLocation
        {
            get
            {
                foreach (var path in LocationPaths)
                {
                    if (path.StartsWith("PCIROOT", StringComparison.OrdinalIgnoreCase))
                        return path;
                }
                return "";
            }
        }
    }

    public class DeviceManager
    {
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId, uint DeviceInstanceIdSize, out uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiOpenDevRegKey(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint scope, uint hwProfile, uint keyType, uint samDesired);

        [DllImport("cfgmgr32.dll")] 
        private static extern int CM_Get_DevNode_Status(out uint pdnStatus, out uint pulProblemNumber, uint dnDevInst, uint ulFlags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_Parent(out int pdnDevInst, uint dnDevInst, uint ulFlags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Auto)]
        private static extern int CM_Get_DevNode_Registry_Property(int dnDevInst, uint ulProperty, out uint pulRegDataType, byte[] Buffer, ref uint pulLength, uint ulFlags);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, out uint lpType, StringBuilder lpData, ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(IntPtr hKey);

        // Constants
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const uint CM_DRP_FRIENDLYNAME = 0x0000000D;
        private const uint CM_DRP_LOCATION_PATHS = 0x00000024;
        private const uint DIREG_DEV = 0x00000001;
        private const uint DICS_FLAG_GLOBAL = 0x00000001;
        private const uint KEY_QUERY_VALUE = 0x00000001;

        /// <summary>
        /// Fields marshal in order to match the native SP_DEVINFO_DATA, and cbSize must hold the
        /// struct's size before any enumeration call accepts it.
        /// </summary>
        public struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Without DIGCF_PRESENT the set also holds devices that are not attached, which is how
        /// phantom entries reach the list. UsbOnly keeps an ID that starts with USB\ or FTDIBUS\ or
        /// that contains VID_, while All keeps every ID. A non-empty vid or pid then also requires
        /// VID_ or PID_ plus that text, so vid 1234 keeps only IDs containing VID_1234.
        /// </summary>
        public static List<USBSerialDeviceInfo> GetDevices(ScanMode mode, string vid = null, string pid = null)
        {
            List<USBSerialDeviceInfo> list = new List<USBSerialDeviceInfo>();
            IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_ALLCLASSES);
            // A handle of -1 means no set was built, so an empty list is returned and there is
            // nothing to free.
            if (set == new IntPtr(-1)) return list;

            try
            {
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
                // One data struct is refilled for each index, and the loop ends when enumeration
                // fails past the last member.
                for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
                {
                    StringBuilder sbId = new StringBuilder(1024);
                    uint reqSize = 0;
                    // If this call fails the builder stays empty, and an empty ID passes none of
                    // the UsbOnly tests.
                    SetupDiGetDeviceInstanceId(set, ref data, sbId, (uint)sbId.Capacity, out reqSize);

                    string pnpId = sbId.ToString();
                    bool keep = (mode == ScanMode.All);

                    if (mode == ScanMode.UsbOnly) 
                        keep = pnpId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) || 
                               pnpId.StartsWith(@"FTDIBUS\", StringComparison.OrdinalIgnoreCase) ||
                               pnpId.IndexOf("VID_", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!string.IsNullOrEmpty(vid)) keep &= (pnpId.IndexOf("VID_" + vid, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!string.IsNullOrEmpty(pid)) keep &= (pnpId.IndexOf("PID_" + pid, StringComparison.OrdinalIgnoreCase) >= 0);

                    if (keep)
                    {
                        string port = GetPortFromReg(set, data);
                        var dev = new USBSerialDeviceInfo
                        {
                            ComPort = port ?? "N/A",
                            PnPDeviceID = pnpId
                        };

                        uint status, problem;
                        // A zero return means the node has a live devnode. Nodes for devices that
                        // are not attached fail here and are shown as Phantom.
                        dev.IsPresent = (CM_Get_DevNode_Status(out status, out problem, data.DevInst, 0) == 0);
                        dev.Name = GetNodeProperty(data.DevInst, CM_DRP_FRIENDLYNAME) ?? "Unknown Device";
                        dev.LocationPaths = GetLocationPathsRecursive(data.DevInst);
                        list.Add(dev);
                    }
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(set);
            }
            return list;
        }

        /// <summary>
        /// Checks the device and then at most four ancestors, and returns the first non-empty list
        /// of location paths it finds. The walk stops early when CM_Get_Parent fails, and it
        /// returns an empty list when no checked node has any paths.
        /// </summary>
        private static List<string> GetLocationPathsRecursive(uint devInst)
        {
            uint current = devInst;
            for (int i = 0; i < 5; i++)
            {
                var paths = GetNodeMultiStringProperty(current, CM_DRP_LOCATION_PATHS);
                if (paths.Count > 0) return paths;

                int parent;
                if (CM_Get_Parent(out parent, current, 0) != 0) break;
                current = (uint)parent;
            }
            return new List<string>();
        }

        /// <summary>
        /// Opens the device's hardware key with query access and returns PortName only when that
        /// value begins with COM in any case. A missing key, a missing value or any other name
        /// gives null, which GetDevices shows as N/A. sz counts bytes, so 512 matches the
        /// 256-character builder in UTF-16.
        /// </summary>
        private static string GetPortFromReg(IntPtr set, SP_DEVINFO_DATA data)
        {
            IntPtr hKey = SetupDiOpenDevRegKey(set, ref data, DIREG_DEV, 0, DICS_FLAG_GLOBAL, KEY_QUERY_VALUE);
            if (hKey != new IntPtr(-1))
            {
                try
                {
                    uint type, sz = 512;
                    StringBuilder sb = new StringBuilder(256);
                    if (RegQueryValueEx(hKey, "PortName", 0, out type, sb, ref sz) == 0)
                    {
                        string s = sb.ToString();
                        if (s.ToUpper().StartsWith("COM")) return s;
                    }
                }
                finally { RegCloseKey(hKey); }
            }
            return null;
        }

        /// <summary>
        /// len goes in as the buffer size and comes back as the number of bytes written, which are
        /// decoded as UTF-16 with trailing nulls trimmed. Any non-zero result, such as an absent
        /// property or a value longer than 2048 bytes, returns null.
        /// </summary>
        private static string GetNodeProperty(uint devInst, uint propId)
        {
            byte[] buffer = new byte[2048];
            uint len = (uint)buffer.Length;
            uint type;
            if (CM_Get_DevNode_Registry_Property((int)devInst, propId, out type, buffer, ref len, 0) == 0)
                return Encoding.Unicode.GetString(buffer, 0, (int)len).TrimEnd('\0');
            return null;
        }

        /// <summary>
        /// In a multi-string value, entries are separated by nulls and the value ends with a double
        /// null. Splitting on nulls and dropping empty entries therefore turns A\0B\0\0 into A and
        /// B. A failed read gives an empty list.
        /// </summary>
        private static List<string> GetNodeMultiStringProperty(uint devInst, uint propId)
        {
            List<string> list = new List<string>();
            byte[] buffer = new byte[4096];
            uint len = (uint)buffer.Length;
            uint type;
            if (CM_Get_DevNode_Registry_Property((int)devInst, propId, out type, buffer, ref len, 0) == 0)
            {
                string combined = Encoding.Unicode.GetString(buffer, 0, (int)len);
                list.AddRange(combined.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
            }
            return list;
        }
    }

    public enum ScanMode { All, UsbOnly }

    public static class RegGenerator
    {
        /// <summary>
        /// Only present devices whose ID starts with FTDIBUS get numbered, and they are numbered in
        /// the order given, so the caller's sort decides which device gets which port.
        /// </summary>
        public static void GenerateRegFile(List<USBSerialDeviceInfo> devices, string outputPath)
        {
            var onlineFtdi = new List<USBSerialDeviceInfo>();
            foreach(var d in devices)
            {
                if (!d.IsPresent) continue;
                if (d.PnPDeviceID.StartsWith("FTDIBUS", StringComparison.OrdinalIgnoreCase)) onlineFtdi.Add(d);
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Windows Registry Editor Version 5.00");
            sb.AppendLine();

            // firstPort is the first port assigned, and lastPort is the highest port whose leftover
            // entries are removed.
            int firstPort = 4;
            int lastPort = 30;

            byte[] bitmap = new byte[32];
            bitmap[0] = 0x07;

            // Ports Section
            string[] portPaths = { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Ports", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Ports" };
            foreach (var p in portPaths)
            {
                sb.AppendLine(string.Format("[{0}]", p));
                // With two devices the Ports key gets COM4: and COM5:, and COM6: through COM30:
                // are written as =-, which deletes those values on import. The same block goes to
                // both registry views.
                for (int i = 0; i < onlineFtdi.Count; i++) sb.AppendLine(string.Format("\"COM{0}:\"=\"9600,n,8,1\"", firstPort + i));
                for (int n = firstPort + onlineFtdi.Count; n <= lastPort; n++) sb.AppendLine(string.Format("\"COM{0}:\"=-", n));
                sb.AppendLine();
            }

            // COM Name Arbiter
            var names = new List<string>();
            for (int i = 0; i < onlineFtdi.Count; i++)
            {
                int portNum = firstPort + i;
                string path = onlineFtdi[i].PnPDeviceID;
                int idx = portNum - 1;
                // Bit idx stands for port idx+1, with eight ports per byte starting at the low
                // bit. COM4 gives idx 3 and sets 0x08 in byte 0, and COM10 gives idx 9 and sets
                // 0x02 in byte 1.
                bitmap[idx / 8] |= (byte)(1 << (idx % 8));

                // The second backslash-separated part of the instance ID, lowercased, forms the
                // middle of the interface path stored under the Devices subkey.
                var parts = path.Split('\\');
                if (parts.Length >= 2)
                {
                    // .reg string values escape each backslash, or regedit stores a broken path.
                    string interfacePath = string.Format(@"\\?\ftdibus#{0}#0000#{{86e0d1e0-8089-11d0-9ce4-08003e301f73}}", parts[1].ToLower());
                    names.Add(string.Format("\"COM{0}\"=\"{1}\"", portNum, interfacePath.Replace(@"\", @"\\")));
                }

                string[] sets = { "CurrentControlSet", "ControlSet001" };
                foreach (var set in sets)
                {
                    // FriendlyName and PortName go under both control sets so that each one shows
                    // the port number chosen above.
                    sb.AppendLine(string.Format(@"[HKEY_LOCAL_MACHINE\SYSTEM\{0}\Enum\{1}]", set, path));
                    sb.AppendLine(string.Format("\"FriendlyName\"=\"USB Serial Port (COM{0})\"", portNum));
                    sb.AppendLine();

                    sb.AppendLine(string.Format(@"[HKEY_LOCAL_MACHINE\SYSTEM\{0}\Enum\{1}\Device Parameters]", set, path));
                    sb.AppendLine(string.Format("\"PortName\"=\"COM{0}\"", portNum));
                    sb.AppendLine();
                }
            }

            // ComDB
            string[] hexArr = new string[bitmap.Length];
            for (int i = 0; i < bitmap.Length; i++) hexArr[i] = bitmap[i].ToString("x2");
            string hex = "hex:" + string.Join(",", hexArr);
            // hex is "hex:" plus 32 two-digit bytes joined by commas, 99 characters in all. Index
            // 69 is the comma after the 22nd byte, so that comma is dropped and replaced by a
            // comma, a backslash and a line break, which splits the value over two lines.
            string hexFormatted = hex.Substring(0, 69) + ",\\\r\n  " + hex.Substring(70);

            string[] arbSets = { "ControlSet001", "CurrentControlSet" };
            foreach (var set in arbSets)
            {
                string p = string.Format(@"HKEY_LOCAL_MACHINE\SYSTEM\{0}\Control\COM Name Arbiter", set);
                sb.AppendLine(string.Format("[{0}]", p));
                sb.AppendLine(string.Format("\"ComDB\"={0}", hexFormatted));
                sb.AppendLine();

                sb.AppendLine(string.Format(@"[{0}\Devices]", p));
                foreach (var name in names) sb.AppendLine(name);
                // Devices gets the new entries, then deletions for the same leftover range as the
                // Ports key.
                for (int n = firstPort + onlineFtdi.Count; n <= lastPort; n++) sb.AppendLine(string.Format("\"COM{0}\"=-", n));
                sb.AppendLine();
            }

            // SERIALCOMM (HARDWARE)
            sb.AppendLine(@"[HKEY_LOCAL_MACHINE\HARDWARE\DEVICEMAP\SERIALCOMM]");
            // The doubled backslashes in the literal appear as \\Device\\VCP0 in the file, which
            // imports as \Device\VCP0. VCP indices after the last device, up to VCP25, are
            // deleted.
            for (int i = 0; i < onlineFtdi.Count; i++) sb.AppendLine(string.Format("\"\\\\Device\\\\VCP{0}\"=\"COM{1}\"", i, firstPort + i));
            for (int i = onlineFtdi.Count; i <= 25; i++) sb.AppendLine(string.Format("\"\\\\Device\\\\VCP{0}\"=-", i));

            // Encoding.Unicode writes UTF-16 little-endian with a byte order mark, which is the
            // encoding regedit reads for a Version 5.00 file.
            File.WriteAllText(outputPath, sb.ToString(), Encoding.Unicode);
        }
    }
}
