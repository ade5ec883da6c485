/*
 * Acts as the startup gate. Its constructor reads the product index from the command line and
 * checks the license. A match shuts the application down with the success exit code; otherwise the
 * registration dialog opens and this window closes.
 */
using System;
using System.Windows;

namespace dbgen
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitSoftwareCode();
            if (CheckLicense())
            {
                System.Windows.Application.Current.Shutdown(Constants.INT_SUCCESS_CODE_);
                this.Close();
            }
            else
                this.Close();
        }

        private void InitSoftwareCode()
        {
            // The first argument after the executable path must be an integer index; a missing or
            // non-numeric argument throws here.
            Constants.SOFTWARE_ = Convert.ToInt32(Environment.GetCommandLineArgs()[1]);
        }

        public bool CheckLicense()
        {
            LicenseManager license_manager = new LicenseManager();
            string got_license = license_manager.LoadLicense();
            // The secret code is computed before the missing-file case is checked, so the hardware
            // queries run on every start.
            string secret_license = license_manager.GetSecretCode();
            if (got_license == Constants.MSG_NO_LICENSE_)
            {
                LicenseDialog license_dialog = new LicenseDialog();
                license_dialog.Show();
                return false;
            }
            else if (got_license != secret_license)
            {
                // A file that exists but differs in any character, including a trailing newline,
                // is rejected, and the dialog opens for a new registration.
                System.Windows.Forms.MessageBox.Show(Constants.MSG_INVALID_LICENSE_, Constants.NAME_[Constants.SOFTWARE_], System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                LicenseDialog license_dialog = new LicenseDialog();
                license_dialog.Show();
                return false;
            }
            return true;
        }
    }
}
