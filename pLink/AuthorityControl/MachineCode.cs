/*
 * Builds a hardware fingerprint from WMI queries and turns strings into MD5-based codes. The raw
 * code is the processor ID and the C: volume serial joined by a comma. One helper renders a string
 * as a hex digest. The other hashes the string's UTF-16 bytes and reads the 16 digest bytes back
 * as UTF-16 text.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Web.Security;
using System.Text;

namespace pLink.AuthorityControl
{
    public class MachineCode
    {

        public string GetRawCode()
        {
            return GetProcessorCode() + "," + GetDiskDriveCode();
        }

        public string getMD5HashCode(string rawCode)
        {
            // HashPasswordForStoringInConfigFile returns the digest as uppercase hexadecimal, so
            // an MD5 result is 32 characters.
            string hashCode = FormsAuthentication.HashPasswordForStoringInConfigFile(rawCode, "MD5");
            return hashCode;
        }

        public string getSecretCode(string hashCode)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] st = Encoding.Unicode.GetBytes(hashCode);
            byte[] code = md5.ComputeHash(st);
            // The 16 digest bytes decode as 8 UTF-16 code units, so the result is an 8-character
            // string that need not be printable.
            string secretCode = Encoding.Unicode.GetString(code);
            return secretCode;
        }

        private string GetProcessorCode()
        {
            String strProcessorId = " ";
            using (ManagementClass managementClass = new ManagementClass("Win32_Processor"))
            {
                ManagementObjectCollection board = managementClass.GetInstances();
                // With several processors the loop keeps the last one's ID, and with none the
                // single-space default is returned.
                foreach (ManagementObject managementObject in board)
                {
                    strProcessorId = managementObject.Properties["ProcessorId"].Value.ToString();
                    managementObject.Dispose();
                }
            }
            return strProcessorId.ToString(); ;
        }

        private string GetDiskDriveCode()
        {
            String strDiskDriveId = " ";
            // Only the C: logical drive is queried, so the value is that volume's serial rather
            // than a physical disk's.
            using (ManagementObject managementObject = new ManagementObject("win32_logicaldisk.deviceid=\"c:\""))
            {
                managementObject.Get();
                strDiskDriveId = managementObject["VolumeSerialNumber"].ToString(); ;
                managementObject.Dispose();
            }
            return strDiskDriveId.ToString();
        }

        private string GetMacAddress()
        {
            String strMacAddress = " ";
            using (ManagementClass managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                ManagementObjectCollection mnf = managementClass.GetInstances();
                foreach (ManagementObject managementObject in mnf)
                {
                    // Only IP-enabled adapters are considered, and the last one found wins; if
                    // none qualifies the single-space default remains.
                    if ((bool)managementObject["IPEnabled"] == true)
                    {
                        strMacAddress = managementObject["MacAddress"].ToString();
                    }
                    managementObject.Dispose();
                }
            }
            return strMacAddress.ToString();
        }

    }
}
