/*
 * Supplies the saved license text and two codes bound to this machine. The public code hashes the
 * hardware string joined with the expiry constant, and the secret code is derived from that public
 * code, so both change whenever the hardware or expiry value does.
 */
using System.IO;
using pLink.SDK;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Security;

namespace pLink.AuthorityControl
{
    class LicenseManager
    {
        public string LoadLicense() {
            // A missing license file yields a message string instead of an exception, so callers
            // always receive text.
            if (!File.Exists(Constants.PATH_LICENSE_))
            {
                return Constants.MSG_NO_LICENSE_;
            }

            return File.ReadAllText(Constants.PATH_LICENSE_);
        }

        public string GetPublicCode()
        {
            MachineCode machine = new MachineCode();
            string rawCode = machine.GetRawCode() + Constants.EXPIRED_TIME_.ToString();
            string hashCode = machine.getMD5HashCode(rawCode);
            return hashCode;
        }

        public string GetSecretCode()
        {
            string hashCode = GetPublicCode();
            MachineCode machine = new MachineCode();
            string secretCode = machine.getSecretCode(hashCode);
            return secretCode;
        }
    }
}
