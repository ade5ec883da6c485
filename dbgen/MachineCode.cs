/*
 * Derives a machine fingerprint from WMI, namely the processor ID joined to the volume serial of
 * drive C:, and turns strings into hashes. The public code is an MD5 hex string, and the secret
 * code is a second MD5 taken over that string. Each WMI query returns a fixed placeholder text
 * when it fails, so GetRawCode does not throw, though machines whose queries fail share the same
 * fingerprint.
 */
using System;
using System.Management;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using System.Web.Security;
using System.Windows.Forms;

namespace dbgen
{
    public class MachineCode
    {
        public string GetRawCode()
        {
            // Produces "ProcessorId,VolumeSerialNumber"; the comma keeps the two parts distinct.
            return GetProcessorCode() + "," + GetDiskDriveCode();
        }

        public string getMD5HashCode(string rawCode)
        {
            // Returns the MD5 digest of the input as uppercase hexadecimal, 32 characters long.
            return FormsAuthentication.HashPasswordForStoringInConfigFile(rawCode, "MD5");
        }

        public string getSecretCode(string hashCode)
        {
            try
            {
                MD5CryptoServiceProvider md5CSP = new MD5CryptoServiceProvider();
                // Hashes the UTF-16 bytes of the input, then decodes the 16 digest bytes back as
                // UTF-16, giving 8 code units that need not be printable. A license file must
                // contain exactly that text to match.
                byte[] source = Encoding.Unicode.GetBytes(hashCode);
                byte[] md5result = md5CSP.ComputeHash(source);

                return Encoding.Unicode.GetString(md5result);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                // On failure the error text itself becomes the returned code.
                return e.Message;
            }
        }

        /// <summary>
        /// get processor seial number
        /// on operation system,command window input wmic,and then wmic:root\cli>cpu get processorid
        /// processorid is the processor serial number
        /// </summary>
        private string GetProcessorCode()
        {
            try
            {
                string _SerialNumber = " ";
                //managementobject为WMI的对象，为了得到机器码
                using (ManagementClass managementclass = new ManagementClass("Win32_Processor"))
                {
                    // With several processor instances the loop keeps the last one's ID; with
                    // none, the initial single space is returned.
                    foreach (ManagementObject managementobject in managementclass.GetInstances())
                    {
                        _SerialNumber = managementobject.Properties["ProcessorId"].Value.ToString();
                        managementobject.Dispose();
                    }

                }

                return _SerialNumber.ToString();
            }
            catch (Exception)
            {
                return "DEFAULT_CPU_CODE";
            }
        }

        private string GetDiskDriveCode() 
        {
            try
            {
                string serialNumber = " ";
                // Queries only logical disk C: and reads its volume serial number.
                using (var disk = new ManagementObject(@"win32_logicaldisk.deviceid=""c:"""))
                {
                    disk.Get();
                    serialNumber = disk["VolumeSerialNumber"].ToString();
                    disk.Dispose();
                }
                return serialNumber.ToString();
            }
            catch (Exception)
            {
                return "DEFAULT_DISK_DRIVE_CODE";
            }
        }

        private string GetMacAddress()
        {
            try
            {
                string _cpuInfo = " ";
                //managementobject为WMI的对象，为了得到MAC地址
                using (ManagementClass managementclass = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    foreach (ManagementObject managementobject in managementclass.GetInstances())
                    {
                        //查看网卡存在使用状况的
                        if ((bool)managementobject["IPEnabled"])
                        {
                            _cpuInfo = managementobject["MacAddress"].ToString();
                        }
                        managementobject.Dispose();
                    }

                }

                return _cpuInfo.ToString();
            }
            catch (Exception)
            {
                return "DEFAULT_MAC_CODE";
            }
        }
    }
}
