/*
 * Themes the welcome window from the tool name saved at startup. Each known name loads an icon for
 * the window and image, recolours the second stop of the shared gradient resource, and sets the
 * From and To of the looping colour animation. A key handler swallows Alt+Space.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;

namespace pBuild_WelcomePage
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public DispatcherTimer timer;

        public MainWindow()
        {
            InitializeComponent();
            yearTbx.Text = DateTime.Now.Year.ToString();

            // Without an argument pFind is used; an unrecognised name matches no branch, leaving
            // the icon empty and the animation's From and To unset.
            string curArg = App.Current.Properties["ToolName"] as string;
            if (App.Current.Properties["ToolName"] == null)
            {
                curArg = "pFind";
            }
            // The Grid's background uses this same brush instance, so recolouring stop 1 here
            // changes what is shown.
            GradientStopCollection myGradientStops = ((LinearGradientBrush)this.FindResource("MyGradientBackground")).GradientStops;

            if (curArg == "pFind")
            {
                BitmapImage bimg = new BitmapImage(new Uri(@"images\pFind.png", UriKind.RelativeOrAbsolute));
                Icon = bimg;   // 窗口图标
                ico_image.Source = bimg;
                // pFind keeps the XAML's Tomato stop; these values are set before Loaded starts
                // the storyboard.
                animation.From = Colors.Tomato;   // 切换颜色
                animation.To = Colors.Crimson;
            }
            else if (curArg == "pBuild")
            {
                BitmapImage bimg = new BitmapImage(new Uri(@"images\pBuild.png", UriKind.RelativeOrAbsolute));
                Icon = bimg;   // 窗口图标
                ico_image.Source = bimg;
                myGradientStops[1].Color = Colors.RoyalBlue;
                // From matches the new stop colour, so the animation starts without a jump.
                animation.From = myGradientStops[1].Color;   // 切换颜色
                animation.To = Colors.LightSkyBlue;
            }
            else if (curArg == "pTop")
            {
                BitmapImage bimg = new BitmapImage(new Uri(@"images\ptop.png", UriKind.RelativeOrAbsolute));
                Icon = bimg;   // 窗口图标
                ico_image.Source = bimg;
                myGradientStops[1].Color = Colors.LightGreen;
                animation.From = myGradientStops[1].Color;   // 切换颜色
                animation.To = Colors.LightSeaGreen;
            }
            else if (curArg == "pLink")
            {
                BitmapImage bimg = new BitmapImage(new Uri(@"images\pLink_2.png", UriKind.RelativeOrAbsolute));
                Icon = bimg;   // 窗口图标
                ico_image.Source = bimg;
                myGradientStops[1].Color = Colors.Chocolate;
                animation.From = myGradientStops[1].Color;   // 切换颜色
                // From equals To, so this background holds steady Chocolate.
                animation.To = Colors.Chocolate;
            }
            else if (curArg == "pGlyco")
            {
                BitmapImage bimg = new BitmapImage(new Uri(@"images\pGlyco.ico", UriKind.RelativeOrAbsolute));
                Icon = bimg;   // 窗口图标
                ico_image.Source = bimg;
                myGradientStops[1].Color = Colors.SpringGreen;
                animation.From = myGradientStops[1].Color;   // 切换颜色
                animation.To = Colors.SpringGreen;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt+Space arrives as a system key, so SystemKey is checked; Modifiers must be
            // exactly Alt, and handling it suppresses the system menu.
            if (Keyboard.Modifiers == ModifierKeys.Alt && e.SystemKey == Key.Space)
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
        }
    }
}
