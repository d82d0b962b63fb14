/*
 * Sets up the web app hosted by WebServer: it registers controller services, then adds routing and
 * maps controllers as endpoints.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace DataBrowser
{
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();
        }

        public void Configure(IApplicationBuilder app)
        {
            // Routing must be added before UseEndpoints.
            app
                .UseRouting()
                .UseEndpoints(routes =>
                {
                    routes.MapControllers();
                });
        }
    }
}
