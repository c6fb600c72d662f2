/*
 * Builds a 36-character machine identifier from the registry product ID and short digit fragments
 * of the CPU, the BIOS version, the C: volume serial and a network adapter's MAC address. Each
 * collector reduces its source to a number; SetInfo pads it to five digits, and SetEachInfo keeps
 * selected digits in a static field. GetUniqueID must run the collectors before MakeInstallInfo,
 * and MakeInstallInfo before EncInstallInfo, because the checksum and encoding read the
 * concatenated static string. The fields persist between calls, so PID keeps its earlier value
 * when its registry key is missing. GetIP separately returns the host's IPv4 address.
 */
using System;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace SolneNo.Update.UpdateControl.Util
{
    internal class SystemInfo
    {
        private static string CPUID = string.Empty;

        private static string BIOS = string.Empty;

        private static string MAC = string.Empty;

        private static string DISK = string.Empty;

        private static string PID = string.Empty;

        private static string installInfo = string.Empty;

        /// <summary>
        /// Nine index pairs for the swap step in EncInstallInfo; every entry must stay below 36,
        /// the encoded length.
        /// </summary>
        private static int[] tableClient = new int[]
        {
            0,
            18,
            3,
            30,
            4,
            11,
            7,
            28,
            10,
            20,
            12,
            22,
            15,
            21,
            17,
            35,
            19,
            25
        };


        public enum HardwareMode
        {
            CPU,
            BIOS,
            DISK,
            MAC
        }

        public static string GetUniqueID()
        {
            string result = string.Empty;
            SystemInfo.GetPID();
            SystemInfo.GetCpuInfo();
            SystemInfo.GetDiskInfo();
            SystemInfo.GetMacAddress();
            SystemInfo.GetBios();
            SystemInfo.MakeInstallInfo();
            SystemInfo.EncInstallInfo(ref result);
            return result;
        }

        /// <summary>
        /// Dashes are stripped from ProductID; if the key is missing, PID is left as it was.
        /// </summary>
        private static void GetPID()
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\TALRETEC\\Shared\\Install Information\\HOffice100");
            if (registryKey != null)
            {
                SystemInfo.PID = registryKey.GetValue("ProductID").ToString();
                SystemInfo.PID = SystemInfo.PID.Replace("-", "");
                registryKey.Close();
            }
        }

        /// <summary>
        /// The four bytes from CpuSerial are read as an Int32 by BitConverter, and only the low 16
        /// bits are kept, giving 0 to 65535.
        /// </summary>
        private static void GetCpuInfo()
        {
            int value = 0;

            using (CpuSerial cpu = new CpuSerial())
            {
                byte[] cpuId = new byte[4];
                cpu.GetCpudId(cpuId);
                int iCpuId = BitConverter.ToInt32(cpuId, 0);
                value = SystemInfo.LOWORD(iCpuId);
            }

            SystemInfo.SetInfo(value.ToString(), SystemInfo.HardwareMode.CPU);
        }

        private static void GetDiskInfo()
        {
            // Only the C: logical disk is queried through WMI, and its VolumeSerialNumber is
            // parsed as hexadecimal below.
            ManagementObject logicalDisk = new ManagementObject("win32_logicaldisk.deviceid=\"C:\"");
            logicalDisk.Get();
            string serial = logicalDisk["VolumeSerialNumber"].ToString();
            logicalDisk.Dispose();
            // Base-16 Convert.ToInt32 accepts up to eight hex digits, and LOWORD keeps the low
            // word. Example: "1A2B3C4D" gives 0x3C4D = 15437, so DISK becomes "5437".
            int value = Convert.ToInt32(serial, 16);
            SystemInfo.SetInfo(SystemInfo.LOWORD(value).ToString(), SystemInfo.HardwareMode.DISK);
        }

        /// <summary>
        /// Starts from the first adapter's address, then prefers the first adapter whose name
        /// matches either listed connection name. If that adapter has no address, the first
        /// adapter's value is kept.
        /// </summary>
        private static void GetMacAddress()
        {
            string text = string.Empty;
            NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            PhysicalAddress physicalAddress;
            if (allNetworkInterfaces.Length > 0)
            {
                physicalAddress = allNetworkInterfaces[0].GetPhysicalAddress();
                if (physicalAddress != null && !physicalAddress.ToString().Equals(""))
                {
                    text = physicalAddress.ToString();
                }
            }
            NetworkInterface[] array = allNetworkInterfaces;
            NetworkInterface networkInterface;
            for (int i = 0; i < array.Length; i++)
            {
                networkInterface = array[i];
                if (networkInterface.Name == "로컬 영역 연결" || networkInterface.Name == "이더넷")
                {
                    physicalAddress = networkInterface.GetPhysicalAddress();
                    if (physicalAddress == null || physicalAddress.ToString().Equals(""))
                    {
                        break;
                    }
                    text = physicalAddress.ToString();
                    break;
                }
            }
            // A fixed fallback string is used when no adapter produced an address.
            if (text == string.Empty)
            {
                text = "A0B1C2E3D4F5";
            }

            // The character codes at positions 2 and 5 become the low and high byte.
            // PhysicalAddress.ToString yields uppercase hex without separators, so codes are at
            // most 70; for example '3' (51) and 'F' (70) give 51 + 70*256 = 17971, and MAC becomes
            // "7971".
            byte a = Convert.ToByte(text[2]);
            byte b = Convert.ToByte(text[5]);
            int value = (int)MAKEWORD(a, b);

            SystemInfo.SetInfo(value.ToString(), SystemInfo.HardwareMode.MAC);
        }

        /// <summary>
        /// SystemBiosVersion is a multi-string value, and only its first entry is examined; a
        /// missing value is treated as an empty string, which ExtractBiosVerInfo turns into "00".
        /// </summary>
        private static void GetBios()
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System");
            string OutBuf = string.Empty;

            if (registryKey != null)
            {
                string[] biosInfo = (string[])((registryKey.GetValue("SystemBiosVersion")));
                registryKey.Close();
                if (biosInfo == null)
                {
                    biosInfo = new string[1];
                    biosInfo[0] = "";
                }
                ExtractBiosVerInfo(ref OutBuf, biosInfo[0]);
            }

            // Example: "12" becomes 12, which pads to "00012", of which SetEachInfo keeps "00".
            SystemInfo.SetInfo(SystemInfo.LOWORD(int.Parse(OutBuf)).ToString(), SystemInfo.HardwareMode.BIOS);
        }

        /// <summary>
        /// Keeps the digits before and after the first dot: "V1.20" gives "12", "A.5" gives "05",
        /// "1.x" gives "0", and text with no dot or starting with one gives "00". The result is
        /// therefore 0 to 99, and the method always returns true.
        /// </summary>
        private static bool ExtractBiosVerInfo(ref string OutBuf, string bios)
        {

            int findex = bios.IndexOf('.');
            if (findex > 0)
            {
                if (Char.IsDigit(bios[findex - 1]))
                {
                    OutBuf = bios[findex - 1].ToString();
                }
                else
                {
                    OutBuf = "0";
                }
                if (findex + 1 < bios.Length && Char.IsDigit(bios[findex + 1]))
                {
                    OutBuf += bios[findex + 1].ToString();
                }
                else
                {
                    OutBuf = "0";
                }
            }
            else
            {
                OutBuf = "00";
            }

            return true;
        }

        /// <summary>
        /// Left-pads with zeros to five characters, and longer input passes through unchanged;
        /// LOWORD values fit in five digits, so indices 0 to 4 always exist. Example: 1234 becomes
        /// "01234".
        /// </summary>
        private static void SetInfo(string info, SystemInfo.HardwareMode mode)
        {
            string text = string.Empty;
            for (int i = 0; i < 5 - info.Length; i++)
            {
                text += '0';
            }
            text += info;
            SystemInfo.SetEachInfo(text, mode);
        }

        /// <summary>
        /// Keeps fixed digit positions per source: CPU takes 2 and 4 ("01234" gives "24"), BIOS
        /// takes 0 and 1, and DISK and MAC take 1 through 4.
        /// </summary>
        private static void SetEachInfo(string info, SystemInfo.HardwareMode mode)
        {
            switch (mode)
            {
                case SystemInfo.HardwareMode.CPU:
                    SystemInfo.CPUID = info[2].ToString();
                    SystemInfo.CPUID += info[4].ToString();
                    return;
                case SystemInfo.HardwareMode.BIOS:
                    SystemInfo.BIOS = info[0].ToString();
                    SystemInfo.BIOS += info[1].ToString();
                    return;
                case SystemInfo.HardwareMode.DISK:
                    SystemInfo.DISK = info[1].ToString();
                    SystemInfo.DISK += info[2].ToString();
                    SystemInfo.DISK += info[3].ToString();
                    SystemInfo.DISK += info[4].ToString();
                    return;
                case SystemInfo.HardwareMode.MAC:
                    SystemInfo.MAC = info[1].ToString();
                    SystemInfo.MAC += info[2].ToString();
                    SystemInfo.MAC += info[3].ToString();
                    SystemInfo.MAC += info[4].ToString();
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Must run after every collector, since GetCheckSum and EncInstallInfo both read
        /// installInfo.
        /// </summary>
        private static void MakeInstallInfo()
        {

            installInfo = SystemInfo.PID + SystemInfo.CPUID + SystemInfo.BIOS + SystemInfo.DISK + SystemInfo.MAC;
        }

        /// <summary>
        /// Appends the checksum in plain decimal, then forces the text to exactly 36 characters,
        /// truncating a longer one or padding with '\0', which the digit mapping leaves alone.
        /// </summary>
        private static void EncInstallInfo(ref string uniqueID)
        {

            int checkSum = SystemInfo.GetCheckSum();
            string s = installInfo + checkSum.ToString();
            char[] array = s.ToCharArray();
            Array.Resize(ref array, 36);
            // Swaps the digits in each pair 1/9, 2/3, 4/7, 5/8 and 0/6, so "1230" becomes "9326";
            // letters pass through unchanged.
            for (int i = 0; i < 36; i++)
            {
                if (array[i] == '1')
                {
                    array[i] = '9';
                }
                else
                {
                    if (array[i] == '2')
                    {
                        array[i] = '3';
                    }
                    else
                    {
                        if (array[i] == '3')
                        {
                            array[i] = '2';
                        }
                        else
                        {
                            if (array[i] == '4')
                            {
                                array[i] = '7';
                            }
                            else
                            {
                                if (array[i] == '5')
                                {
                                    array[i] = '8';
                                }
                                else
                                {
                                    if (array[i] == '6')
                                    {
                                        array[i] = '0';
                                    }
                                    else
                                    {
                                        if (array[i] == '7')
                                        {
                                            array[i] = '4';
                                        }
                                        else
                                        {
                                            if (array[i] == '8')
                                            {
                                                array[i] = '5';
                                            }
                                            else
                                            {
                                                if (array[i] == '9')
                                                {
                                                    array[i] = '1';
                                                }
                                                else
                                                {
                                                    if (array[i] == '0')
                                                    {
                                                        array[i] = '6';
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Positions 33 to 35 are overwritten with '2' after the mapping, so the last three
                // characters are always "222".
                if (i > 32)
                {
                    array[i] = '2';
                }
            }
            // For each of the nine table pairs, the character at index 2*i is saved; the pair's
            // first position then receives the character at its second position, and the saved
            // character goes to the second position.
            for (int i = 0; i < 9; i++)
            {
                char c = array[2 * i];
                array[SystemInfo.tableClient[2 * i]] = array[SystemInfo.tableClient[2 * i + 1]];
                array[SystemInfo.tableClient[2 * i + 1]] = c;
            }
            string s2 = new string(array);
            uniqueID = s2.ToString();
        }

        /// <summary>
        /// Sums the character codes and keeps the last four decimal digits; for example "AB" gives
        /// 65 + 66 = 131.
        /// </summary>
        private static int GetCheckSum()
        {
            int num = 0;
            for (int i = 0; i < SystemInfo.installInfo.Length; i++)
            {
                num += Convert.ToByte(SystemInfo.installInfo[i]);
            }
            return num % 10000;
        }

        /// <summary>
        /// Returns the last IPv4 address in the host's DNS entry, skipping IPv6 entries, or an
        /// empty string if there is none.
        /// </summary>
        public static string GetIP()
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
            string text = string.Empty;

            for (int i = 0; i < hostEntry.AddressList.Length; i++)
            {
				if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    text = hostEntry.AddressList[i].ToString();
                }
            }
            return text;
        }

        /// <summary>
        /// Packs a as the low byte and b as the high byte; a result above 32767 would wrap negative
        /// in the short cast.
        /// </summary>
        private static short MAKEWORD(byte a, byte b)
        {
            return (short)(((byte)((a) & 0xff)) | (((byte)((b) & 0xff)) << 8));
        }

        /// <summary>
        /// Masks to the low 16 bits, so even negative inputs give 0 to 65535.
        /// </summary>
        private static int LOWORD(int value)
        {
            return value & 0xFFFF;
        }
    }
}
