/*
 * Fills the about window's version and current-year text once its XAML controls exist, and routes
 * three link buttons to shared helper calls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using pLink.AuthorityControl;
using pLink.SDK;

namespace pLink
{
    /// <summary>
    /// About.xaml 的交互逻辑
    /// </summary>
    public partial class About : Window
    {
        private void SetVersion()
        {
            VersionHelper versionHelper = new VersionHelper();
            this.version_text.Text = versionHelper.GetFullVersion(".");
        }

        private void SetYear()
        {
            // The year is read from the local clock each time the window opens.
            this.cur_year.Text = DateTime.Now.Year.ToString();
        }

        public About()
        {
            InitializeComponent();

            // Both setters write to named controls, so they must run after InitializeComponent has
            // created them.
            this.SetVersion();
            this.SetYear();
        }

        private void HomePage_Click(object sender, RoutedEventArgs e)
        {
            SDK.Utils.HomePage();
        }

        private void HomePage_Click2(object sender, RoutedEventArgs e)
        {
            SDK.Utils.HomePage2();
        }

        private void Email_Click(object sender, RoutedEventArgs e)
        {
            Utils.SendEmail_supportSoldenia();
        }
    }
}
