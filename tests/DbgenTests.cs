/*
 * Checks LicenseManager in three ways: the message it gives when no license file exists, that a
 * license file's text is read back as written and does not equal the secret code, and that the
 * public code changes with Constants.SOFTWARE_.
 */
using System.IO;
using dbgen;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Collection puts these tests in the same xUnit collection as MergeTests, so xUnit does not
    /// run tests from the two classes at the same time.
    /// </summary>
    [Collection("WorkingFolder")]
    public class DbgenTests
    {
        [Fact]
        public void MissingLicenseGivesTheMissingMessage()
        {
            using (new TempFolder())
            {
                Assert.Equal(Constants.MSG_NO_LICENSE_, new LicenseManager().LoadLicense());
            }
        }

        [Fact]
        public void ForeignLicenseTextIsReadAndDiffersFromTheSecretCode()
        {
            using (new TempFolder())
            {
                // The file goes to the license path for the current SOFTWARE_, so this text is
                // what LoadLicense reads back below.
                File.WriteAllText(Constants.PATH_LICENSE_[Constants.SOFTWARE_], "not this machine");
                var manager = new LicenseManager();
                Assert.Equal("not this machine", manager.LoadLicense());
                Assert.NotEqual(manager.GetSecretCode(), manager.LoadLicense());
            }
        }

        [Fact]
        public void PublicCodeDependsOnTheSoftware()
        {
            // SOFTWARE_ is a static field, so its value here carries over to later tests; it is
            // saved first and restored in finally, even when an assert fails.
            int software = Constants.SOFTWARE_;
            try
            {
                Constants.SOFTWARE_ = 0;
                string pLinkCode = new LicenseManager().GetPublicCode();
                Assert.Equal(pLinkCode, new LicenseManager().GetPublicCode());
                Constants.SOFTWARE_ = 2;
                Assert.NotEqual(pLinkCode, new LicenseManager().GetPublicCode());
                Assert.Equal(32, pLinkCode.Length);
            }
            finally
            {
                Constants.SOFTWARE_ = software;
            }
        }
    }
}
