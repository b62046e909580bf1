/*
 * Gathers identifying data about the current Windows machine: its name, a hardware fingerprint
 * built from WMI queries, the MAC of an active network adapter and an activation code derived from
 * name and fingerprint. LicenseFile compares the stored name, MAC and fingerprint against these
 * values. License and the serial checks in LicenseCodeUtils use the activation code as input.
 * Every method is static and recomputes on each call.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text;
using System.Management;
using System.Net.NetworkInformation;

namespace ZALVOLOR.Licensing
{
    public class ComputerInformation
    {
        public static string GetComputerName()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// Concatenates CPU id, C: volume serial and baseboard serial, hashes the ASCII bytes with
        /// SHA-256 and returns 44 Base64 characters.
        /// </summary>
        public static string GetHardwareId()
        {
            string cpuId = "";
            string hddId = "";
            string mbId = "";

            // Each probe fails independently to an empty string, so a missing WMI class still
            // yields a hash, just of fewer parts.
            try
            {
                cpuId = GetCpuId();
            }
            catch
            { }

            try
            {
                hddId = GetHddId();
            }
            catch
            { }

            try
            {
                mbId = GetMotherboardId();
            }
            catch
            { }

            // Order and content must stay fixed, or every HardwareId already stored in license
            // files stops matching.
            string str = cpuId + hddId + mbId;

            SHA256Managed s = new SHA256Managed();

            byte[] hash = s.ComputeHash(new ASCIIEncoding().GetBytes(str));
            string ret = Convert.ToBase64String(hash);
            return ret;
        }

        private static string GetCpuId()
        {
            ManagementObjectCollection mbsList = null;

            // Machines with several processor entries contribute each ProcessorID in enumeration
            // order.
            ManagementObjectSearcher mbs = new ManagementObjectSearcher("Select * From Win32_processor");

            mbsList = mbs.Get();

            string id = "";
            foreach (ManagementObject mo in mbsList)
            {
                id += mo["ProcessorID"].ToString();
            }

            return id;
        }

        private static string GetHddId()
        {
            // Only drive C: is read; the value is that volume's serial, not a physical disk
            // serial.
            ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"c:\"");
            disk.Get();

            string serialNumber = disk["VolumeSerialNumber"].ToString();

            return serialNumber;
        }

        private static string GetMotherboardId()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher( "SELECT * FROM Win32_BaseBoard");
            ManagementObjectCollection information = searcher.Get();

            string id = "";
            foreach (ManagementObject obj in information)
            {
                // A null SerialNumber concatenates as an empty string rather than throwing.
                id += (string)obj["SerialNumber"];
            }

            return id;
        }

        public static string GetMacAddress()
        {
            // Returns the address of the first interface the OS reports as Up, so the result
            // depends on adapter order; empty when none is up.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                    return nic.GetPhysicalAddress().ToString();
            }
            
            return "";
        }

        /// <summary>
        /// Hashes computer name plus hardware id with MD5 and folds the 16 bytes into a
        /// 16-hex-digit code in four dash-separated groups.
        /// </summary>
        public static string GetActivationCode()
        {
            string s = GetComputerName() + GetHardwareId();

            ASCIIEncoding e = new ASCIIEncoding();
            MD5CryptoServiceProvider p = new MD5CryptoServiceProvider();
            byte[] hash = p.ComputeHash(e.GetBytes(s));

            StringBuilder activationCode = new StringBuilder();

            // Loops i = 0..7, adding the mirrored byte from the end with byte wraparound. For
            // example, 0xF0 + 0x20 gives 0x10, written as "10".
            for (int i = 0; i < hash.Length / 2; i++)
            {
                hash[i] += hash[hash.Length - i - 1];
                activationCode.Append(hash[i].ToString("x2").ToUpper());
                // Dashes go after i = 1, 3 and 5 but not after the last pair, giving the pattern
                // XXXX-XXXX-XXXX-XXXX.
                if (i % 2 == 1 && i < hash.Length / 2 - 1)
                    activationCode.Append('-');
            }

            return activationCode.ToString();
        }
    }
}
