/*
 * Drives the registration window: on construction it shows the machine's public code and fills the
 * country list from a file. Both action buttons run the same checks, requiring every field to be
 * filled and both email fields to match a pattern, before building the registration text from the
 * form. One button writes a dated CSV file and hands a mailto link carrying that text and file
 * name to the shell. The other copies the text to the clipboard, writes the same CSV and then
 * shows a hint.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using pLink.AuthorityControl;
using pLink.SDK;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Diagnostics;

namespace pLink
{
    /// <summary>
    /// LicenseDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LicenseDialog : Window
    {
        /// <summary>
        /// Country names read from the countries file, sorted before they are shown.
        /// </summary>
        private List<string> countries_ = new List<string>();

        public LicenseDialog()
        {
            InitializeComponent();

            SetPublicCode();
            SetCountries();
        }

        public void SetPublicCode()
        {
            AuthorityControl.LicenseManager license = new AuthorityControl.LicenseManager();
            code_txt.Text = license.GetPublicCode();
        }

        public void SetCountries()
        {
            try
            {
                // Clearing first lets a repeated call rebuild the list without duplicates.
                countries_.Clear();
                StreamReader fs = new StreamReader(Constants.PATH_COUNTRIES_);
                while (!fs.EndOfStream)
                {
                    countries_.Add(fs.ReadLine());
                }
                fs.Close();
                // Sorting before the combo box is filled keeps list index i and combo item i the
                // same entry.
                countries_.Sort();
                country_txt.Items.Clear();
                for (int i = 0; i < countries_.Count; i++)
                {
                    ComboBoxItem item = new ComboBoxItem();
                    item.Content = countries_[i];
                    country_txt.Items.Add(item);
                }
                // The preset selection is a position in the sorted list, so it picks whichever
                // country sorts at that position in the file's contents.
                country_txt.SelectedIndex = 41;
            }
            catch (IOException ex)
            {
                // Only IO failures are caught, including a missing file; the combo box then keeps
                // whatever it held before, which is nothing on first load.
                Console.Write(ex.Message);
                System.Windows.Forms.MessageBox.Show(Constants.MSG_COUNTRY_ERROR_, Constants.PLINK_NAME_, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
        }

        public bool HasEmpty()
        {
            // country_txt.Text is the displayed item's text, so having no selection counts as a
            // missing field.
            return String.IsNullOrEmpty(code_txt.Text)
                || String.IsNullOrEmpty(first_name_txt.Text)
                || String.IsNullOrEmpty(last_name_txt.Text)
                || String.IsNullOrEmpty(company_txt.Text)
                || String.IsNullOrEmpty(email_txt.Text)
                || String.IsNullOrEmpty(leader_txt.Text)
                || String.IsNullOrEmpty(leader_email_txt.Text)
                || String.IsNullOrEmpty(country_txt.Text)
                || String.IsNullOrEmpty(hear_from_txt.Text)
                || String.IsNullOrEmpty(used_for_txt.Text)
            ;
        }

        public bool IsEmailValid()
        {
            Regex reg = new Regex(@"^[\w-\.]+@([\w-]+\.)+[\w-]{2,4}$");
            return reg.IsMatch(email_txt.Text) && reg.IsMatch(leader_email_txt.Text);
        }

        /// <summary>
        /// The separator is a parameter so one text serves both outputs: the mailto body passes the
        /// URL-encoded CR LF pair, the clipboard copy passes a literal CR LF, and the default is an
        /// HTML line break.
        /// </summary>
        public string GetFormatInfo(string line_break = "<br />")
        {
            return "Application date: " + DateTime.Now.ToString("yyyy.MM.dd") + line_break
                + "User name: " + first_name_txt.Text + " " + last_name_txt.Text + line_break
                + "University / Company: " + company_txt.Text + line_break
                + "Work email address: " + email_txt.Text + line_break
                + "Lab leader / Supervisor: " + leader_txt.Text + line_break
                + "Supervisor's email: " + leader_email_txt.Text + line_break
                + "Country / Region: " + country_txt.Text + line_break
                + "How do you hear about pLink: " + hear_from_txt.Text + line_break
                + "What can pLink do for you: " + used_for_txt.Text + line_break
                + "Activation code: " + code_txt.Text;
        }

        public void GenApplicationTable(string path)
        {
            try
            {
                // FileMode.Create replaces an existing file, and the path is relative to the
                // working directory, so a second registration on the same day under the same name
                // overwrites the first table.
                FileStream file = new FileStream(path, FileMode.Create);
                StreamWriter sw = new StreamWriter(file);
                string br = ",";
                // The header and the data row list the same ten columns in the same order as
                // GetFormatInfo, so a field added in one place needs adding in all three.
                string title = "Application date" + br + "User name" + br + "University / Company" + br + "Work email address" + br + "Lab leader / Supervisor" + br + "Supervisor's email" + br + "Country / Region" + br + "How do you hear about pLink" + br + "What can pLink do for you" + br + "Activation code";
                string content = DateTime.Now.ToString("yyyy.MM.dd") + br + first_name_txt.Text + " " + last_name_txt.Text + br + company_txt.Text + br + email_txt.Text + br + leader_txt.Text + br + leader_email_txt.Text + br + country_txt.Text + br + hear_from_txt.Text + br + used_for_txt.Text + br + code_txt.Text;
                sw.Write(title + "\n");
                sw.Write(content + "\n");
                sw.Flush();
                sw.Close();
                file.Close();
            }
            catch (IOException ex)
            {
                // Only IO failures are reported here, and the callers carry on afterwards whether
                // or not the file was written.
                System.Windows.Forms.MessageBox.Show(ex.Message, Constants.PLINK_NAME_, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void SendEmailClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The empty check comes before the email check, so an incomplete form reports only
                // the missing fields.
                if (HasEmpty())
                {
                    System.Windows.Forms.MessageBox.Show(Constants.MSG_INCOMPLETE_INFO_, "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
                if (!IsEmailValid())
                {
                    System.Windows.Forms.MessageBox.Show(Constants.MSG_WRONG_EMAIL_, "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
                // The name combines today's date and the entered name, and the same relative name
                // is then put into the link's attachment parameter.
                string path = DateTime.Now.ToString("yyyy.MM.dd") + "_" + first_name_txt.Text + " " + last_name_txt.Text + "_pLink 2 registration table.csv";
                GenApplicationTable(path);
                string emailto = "mailto:registration@lab.example?subject=pLink 2 Registrition&body=" + GetFormatInfo("%0D%0A") + "&attachment=@" + path;
                // Process.Start hands the mailto URI to the shell's default handler; any failure
                // there is reported by the general catch below.
                Process.Start(emailto);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void CopyToClipboardClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (HasEmpty())
                {
                    System.Windows.Forms.MessageBox.Show(Constants.MSG_INCOMPLETE_INFO_, "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
                else if (!IsEmailValid())
                {
                    System.Windows.Forms.MessageBox.Show(Constants.MSG_WRONG_EMAIL_, "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                // CR LF breaks make the clipboard text paste as separate lines.
                System.Windows.Clipboard.SetData(System.Windows.DataFormats.Text, GetFormatInfo("\r\n"));
                string path = DateTime.Now.ToString("yyyy.MM.dd") + "_" + first_name_txt.Text + " " + last_name_txt.Text + "_pLink 2 registration table.csv";
                GenApplicationTable(path);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            // The hint sits outside the try block, so it appears even after an error message has
            // been shown.
            System.Windows.Forms.MessageBox.Show(Constants.MSG_COPY_HINT_, "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}
