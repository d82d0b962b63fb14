/*
 * Singleton that hosts the app configured by Startup over HTTP, on the port from ClientConfig.
 * Start builds and starts the host without blocking; Stop disposes the host and clears it, so
 * repeated Stop calls do nothing.
 */
using DataBrowser.Config;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace DataBrowser
{
    class WebServer
    {
        public static WebServer Instance { get; } = new WebServer();

        private Microsoft.Extensions.Hosting.IHost m_Host;

        private WebServer()
        {
        }

        public void Start()
        {
            var host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
                .ConfigureWebHostDefaults(webHostBuilder => {
                    webHostBuilder
                        .UseStartup<Startup>()
                        .UseUrls($"http://*:{ClientConfig.Instance.CommonConfig.WebServerPort}");
                });

            m_Host = host.Build();
            m_Host.Start();
        }

        public void Stop()
        {
            if(m_Host != null)
            {
                m_Host.Dispose();
                m_Host = null;
            }
        }
    }
}
