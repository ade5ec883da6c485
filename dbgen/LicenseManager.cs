/*
 * Links the stored license file to the machine-derived codes. LoadLicense returns the file text or
 * the no-license message, GetPublicCode hashes the hardware IDs together with the product name and
 * expiry, and GetSecretCode hashes that public code again to give the exact text a valid license
 * must equal.
 */
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Windows;
using System.Web;
using System.Web.UI;
using System.Web.Security;

namespace dbgen
{
    class LicenseManager
    {
        public string LoadLicense()
        {
            if (!File.Exists(Constants.PATH_LICENSE_[Constants.SOFTWARE_]))
                return Constants.MSG_NO_LICENSE_;
            return File.ReadAllText(Constants.PATH_LICENSE_[Constants.SOFTWARE_]);
        }

        public string GetPublicCode()
        {
            MachineCode machinecode = new MachineCode();
            string rawCode = machinecode.GetRawCode() + Constants.NAME_[Constants.SOFTWARE_] + Constants.EXPIRED_TIME_.ToString();
            return machinecode.getMD5HashCode(rawCode);
        }

        public string GetSecretCode()
        {
            string rawCode = GetPublicCode();
            MachineCode machinecode = new MachineCode();
            return machinecode.getSecretCode(rawCode);
        }
    }
}
