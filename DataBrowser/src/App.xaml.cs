using DataBrowser.Config;
using DataBrowser.Data;
using System.Windows;

namespace DataBrowser
{
    /// <summary>
    /// The start: logging, the local web server, the configuration, then the main window on the
    /// start page.
    /// </summary>
    public partial class App : Application
    {
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // The first touch of Log reads nlog.config and installs the crash handler.
            Log.Info($"DataBrowser {ClientConfig.Instance.CommonConfig.Version} start");
            ServerLogUtility.Run(WebServer.Instance.Start);
            if (ClientConfig.Instance.CommonConfig.UseServerConfig)
            {
                await ConfigManager.Instance.GetConfig();
            }
            else
            {
                ConfigManager.Instance.LoadLocalConfig();
            }
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            WebServer.Instance.Stop();
        }
    }
}
