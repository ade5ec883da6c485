/*
 * Saves the first command-line argument in application Properties before base startup opens
 * MainWindow, which reads it to pick a theme.
 */
using System;
using System.Linq;
using System.Windows;

namespace pBuild_WelcomePage
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args != null && e.Args.Count() > 0)
            {
                Properties["ToolName"] = e.Args[0]; // 加载应用程序时参数使用。
            }
            base.OnStartup(e);
        }
    }
}
