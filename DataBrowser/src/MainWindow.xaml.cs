using DataBrowser.Config;
using DataBrowser.Data;
using DataBrowser.Flow;
using DataBrowser.Thread;
using System.Windows;

namespace DataBrowser
{
    /// <summary>
    /// A browser window: one WebView2 in the profile StoreName. The first window made is the main
    /// one and opens the start page; the others are made for tasks and named by WindowName.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow Instance { get; private set; }

        public bool StandAlone { get; set; }

        public string WindowName { get; set; }

        public string StoreName { get; set; }

        public event EventHandler WebViewInited;

        public ThreadWebView2 CurrentWebView { get; private set; }

        public MainWindow()
        {
            Instance ??= this;
            InitializeComponent();
        }

        public void SetWindowState(WindowState state)
        {
            WindowState = state;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CurrentWebView = new ThreadWebView2(WebView);
            var env = await EnvManager.Instance.GetEnv(StoreName);
            await CurrentWebView.EnsureCoreWebView2Async(env);
            InitWebView(CurrentWebView);
            WebViewRecovery.Protect(this, CurrentWebView, BeforeRecreate, AfterRecreate);
            if (Instance == this)
            {
                CurrentWebView.CoreWebView2.Run(t => t.Navigate(ClientConfig.Instance.CommonConfig.StartPage));
            }
            WebViewInited?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gives the page its host API and joins the webview to the cookie store and the data
        /// manager.
        /// </summary>
        private void InitWebView(ThreadWebView2 webView)
        {
            var core = webView.CoreWebView2;
            core.Run(t => t.AddHostObjectToScript("DataApi", new HostedEngine(core)));
            CookieManager.Instance.MonitorWebView(webView);
            _ = CookieManager.Instance.InjectJsSystem(core, core.Run(t => t.Source));
            DataManager.Instance.Attach(webView);
        }

        private void BeforeRecreate(ThreadWebView2 webView)
        {
            CookieManager.Instance.StopMonitorWebView(webView);
            Engine.Instance.RemoveWebView(webView.CoreWebView2);
        }

        /// <summary>
        /// The replacement takes the failed control's place and is wired once its core is ready.
        /// </summary>
        private void AfterRecreate(ThreadWebView2 webView)
        {
            Root.Children.Clear();
            Root.Children.Add(webView.m_WebView);
            CurrentWebView = webView;
            webView.m_WebView.CoreWebView2InitializationCompleted += (s, e) =>
            {
                if (e.IsSuccess)
                {
                    InitWebView(webView);
                }
            };
        }

        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (CurrentWebView != null)
            {
                CookieManager.Instance.StopMonitorWebView(CurrentWebView);
                Engine.Instance.RemoveWebView(CurrentWebView.CoreWebView2);
            }
            await EnvManager.Instance.WindowClosed(StoreName);
        }
    }
}
