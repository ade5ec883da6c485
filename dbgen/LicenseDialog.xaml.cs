/*
 * Drives the registration window that is shown when no valid license is found. The constructor
 * applies the product branding, computes this machine's activation code through LicenseManager and
 * loads the country list, all keyed by Constants.SOFTWARE_, which must already be set. The copy
 * button checks every field and both email addresses, then puts a plain-text summary, including
 * the activation code, on the clipboard. The activate button copies a chosen .license file into
 * the application's base directory under the product's license file name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace dbgen
{
    /// <summary>
    /// LicenseDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LicenseDialog : Window
    {
        /// <summary>
        /// Sorted country names read from the countries file; the list is rebuilt on each
        /// SetCountries call.
        /// </summary>
        private List<string> countries_ = new List<string>();
        public LicenseDialog()
        {
            // InitializeComponent must run first because the calls after it write to controls
            // defined in XAML.
            InitializeComponent();
            SetSoftware();
            SetPublicCode();
            SetCountries();
        }

        public void SetPublicCode()
        {
            LicenseManager license_manager = new LicenseManager();
            // The text box receives the hash from GetPublicCode, which depends on this machine's
            // hardware, the product name and the expiry constant.
            this.code_txt.Text = license_manager.GetPublicCode();
        }

        public void SetCountries()
        {
            try
            {
                // Cleared first so that a repeated call does not append a second copy of the list.
                countries_.Clear();
                StreamReader reader = new StreamReader(Constants.PATH_COUNTRIES_);
                while (!reader.EndOfStream)
                {
                    countries_.Add(reader.ReadLine());
                }
                reader.Close();
                // Sorted before the combo box is filled, so the default index set below is a
                // position in alphabetical order, not in the file.
                countries_.Sort();
                this.country_txt.Items.Clear();
                for (int i = 0; i < countries_.Count; i++)
                {
                    ComboBoxItem item = new ComboBoxItem();
                    item.Content = countries_[i];
                    this.country_txt.Items.Add(item);
                }
                // Preselects the 42nd entry of the sorted list as the default country.
                this.country_txt.SelectedIndex = 41;
            }catch(IOException e)
            {
                // Only IOException is caught, which includes a missing file. The message box
                // reports it and the dialog still opens with whatever the combo box holds.
                Console.Write(e.Message);
                System.Windows.Forms.MessageBox.Show(Constants.MSG_COUNTRIES_ERROR_, Constants.NAME_[Constants.SOFTWARE_], System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }

        public void SetSoftware()
        {
            // Every product-specific label, icon and hint comes from the arrays at index
            // SOFTWARE_, so an index outside 0 to 4 throws here during construction.
            this.Title = Constants.DIALOG_TITLE_[Constants.SOFTWARE_];
            this.Icon = BitmapFrame.Create(new Uri(Constants.ICON_PATH_[Constants.SOFTWARE_], UriKind.RelativeOrAbsolute));
            this.hear_from_soft.Text = Constants.NAME_[Constants.SOFTWARE_];
            this.used_for_soft.Text = Constants.NAME_[Constants.SOFTWARE_];
            // Builds the watermark for the usage box in code: a gray, wrapping TextBlock that
            // shows the product's usage hint.
            DataTemplate template = new DataTemplate(typeof(TextBlock));
            FrameworkElementFactory textFactory = new FrameworkElementFactory(typeof(TextBlock));
            template.VisualTree = textFactory;
            Binding myBinding = new Binding();
            myBinding.Path = new PropertyPath("Text");
            myBinding.Mode = BindingMode.TwoWay;
            textFactory.SetBinding(TextBlock.TextProperty, myBinding);
            textFactory.SetValue(TextBlock.TextProperty, Constants.HINT_USED_FOR_[Constants.SOFTWARE_]);
            textFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            textFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Colors.DarkGray));
            this.used_for_txt.WatermarkTemplate = template;
            this.notice_soft.Text = Constants.NAME_[Constants.SOFTWARE_];
            this.notice_email.Text = Constants.EMAIL_[Constants.SOFTWARE_];
        }

        public bool HasEmpty()
        {
            // Returns true if any of the ten inputs is null or empty; text made only of whitespace
            // counts as filled.
            return String.IsNullOrEmpty(this.code_txt.Text) ||
                String.IsNullOrEmpty(this.first_name_txt.Text) ||
                String.IsNullOrEmpty(this.last_name_txt.Text) ||
                String.IsNullOrEmpty(this.company_txt.Text) ||
                String.IsNullOrEmpty(this.email_txt.Text) ||
                String.IsNullOrEmpty(this.leader_txt.Text) ||
                String.IsNullOrEmpty(this.leader_email_txt.Text) ||
                String.IsNullOrEmpty(this.country_txt.Text) ||
                String.IsNullOrEmpty(this.hear_from_txt.Text) ||
                String.IsNullOrEmpty(this.used_for_txt.Text);
        }

        public bool IsEmailValid()
        {
            Regex regex = new Regex(@"^[\w-\.]+@([\w-]+\.)+[\w-]{2,4}$");
            // Both the applicant's address and the supervisor's address must pass.
            return regex.IsMatch(this.email_txt.Text) && regex.IsMatch(this.leader_email_txt.Text);
        }

        public string GetVersion()
        {
            string ver;
            try
            {
                // Reads a file named "version" from the working directory. Example trace of a line
                // containing ' VER_MINOR = "3";': split at '=' gives ' "3";', trimming gives
                // '"3";', then '"3"', then 3. Trim also drops a trailing '\r', so CRLF files parse
                // the same way.
                using (System.IO.StreamReader sr = new StreamReader("version"))
                {
                    string content = sr.ReadToEnd();
                    // These defaults stay for any key the file lacks; with none found the result
                    // is "0.0.0(0000000)".
                    string VER_MAJOR = "0";
                    string VER_MINOR = "0";
                    string VER_PATCH = "0";
                    string VER_GIT = "0000000";
                    foreach (string line in content.Split('\n'))
                    {
                        if (line.Contains(" VER_MAJOR = "))
                            VER_MAJOR = line.Split('=')[1].Trim().Trim(';').Trim('\"');
                        else if (line.Contains(" VER_MINOR = "))
                            VER_MINOR = line.Split('=')[1].Trim().Trim(';').Trim('\"');
                        else if (line.Contains(" VER_PATCH = "))
                            VER_PATCH = line.Split('=')[1].Trim().Trim(';').Trim('\"');
                        else if (line.Contains(" VER_GIT = "))
                            VER_GIT = line.Split('=')[1].Trim().Trim(';').Trim('\"');
                    }
                    ver = VER_MAJOR + "." + VER_MINOR + "." + VER_PATCH + "(" + VER_GIT + ")";
                }
            }catch(Exception)
            {
                // Any failure, including a missing file, yields the literal text "null" instead of
                // throwing, so the summary can still be built.
                ver = "null";
            }
            return ver;
        }

        /// <summary>
        /// The default separator is an HTML line break; the clipboard path passes CRLF instead.
        /// </summary>
        public string GetFormatInfo(string line_break = "<br />")
        {
            // Fields come in a fixed order. In the two free-text answers each CRLF pair becomes a
            // space, so each answer stays on one line, and the version is appended to the second
            // answer.
            string str = "Application date: " + DateTime.Now.ToString("yyyy.MM.dd") + line_break +
                                 "User name: " + first_name_txt.Text + " " + last_name_txt.Text + line_break +
                                 "University / Company: " + company_txt.Text + line_break +
                                 "Work email address: " + email_txt.Text + line_break +
                                 "Lab leader / Supervisor: " + leader_txt.Text + line_break +
                                 "Supervisor's email: " + leader_email_txt.Text + line_break +
                                 "Country / Region: " + country_txt.Text + line_break +
                                 "How do you hear about " + Constants.NAME_[Constants.SOFTWARE_] + ": " + hear_from_txt.Text.Replace("\r\n", " ") + line_break +
                                 "What can " + Constants.NAME_[Constants.SOFTWARE_] + " do for you: " + used_for_txt.Text.Replace("\r\n", " ") + " | version-" + GetVersion().Replace("\r\n", " ") + line_break +
                                 "Activation code: " + code_txt.Text;
            return str;
        }

        private void CopyToClipboardClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Emptiness is checked before email format. Either failure shows its message and
                // returns before anything is copied.
                if (this.HasEmpty())
                {
                    System.Windows.Forms.MessageBox.Show(Constants.MSG_INCOMPLETE_INFO_, Constants.NAME_[Constants.SOFTWARE_], System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    return;
                }
                if (!this.IsEmailValid())
                {
                    System.Windows.Forms.MessageBox.Show(Constants.MSG_WRONG_EMAIL_, Constants.NAME_[Constants.SOFTWARE_], System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    return;
                }
                Clipboard.SetDataObject(this.GetFormatInfo("\r\n"));
            }
            catch (System.Exception ex)
            {
                // Exceptions from building the text or from the clipboard are shown here, and the
                // return skips the success message.
                System.Windows.Forms.MessageBox.Show(ex.Message, Constants.NAME_[Constants.SOFTWARE_], System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return;
            }
            // Reached only after the clipboard call has completed without an exception.
            System.Windows.Forms.MessageBox.Show(Constants.MSG_COPY_HINT_STR_, Constants.NAME_[Constants.SOFTWARE_], System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        }

        private void LicensePageClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://register.example");
        }

        private void LicensePageClick2(object sender, RoutedEventArgs e)
        {
            Process.Start("http://register-mirror.example");
        }

        private void LicensePageClickGithub(object sender, RoutedEventArgs e)
        {
            Process.Start("https://code.example/team/project");
        }

        private void ActivateClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Filter = "License file (*.license)|*.license";
            openFile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (openFile.ShowDialog() == true)
            {
                // Overwrites any existing license file of the current product. The restart message
                // follows because MainWindow checks the license only in its constructor.
                string save_path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.PATH_LICENSE_[Constants.SOFTWARE_]);
                System.IO.File.Copy(openFile.FileName, save_path, true);
                System.Windows.Forms.MessageBox.Show(Constants.MSG_IMPORT_LICENSE_SUCCESS_[Constants.SOFTWARE_], Constants.NAME_[Constants.SOFTWARE_], System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }
    }


}
