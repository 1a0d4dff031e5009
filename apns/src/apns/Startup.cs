/*
 * Configures the web host. It registers controllers and the HTTP context accessor, builds the
 * routing pipeline with controller endpoints plus a plain-text reply at the root path, and hands
 * the accessor and environment to AppContext. It also hooks the lifetime events, loading Settings
 * from configuration once the application has started.
 */
using ApnsService.Utility;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace apns
{
    public class Startup
    {
        public IConfiguration Configuration { get; }

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();
            services.AddHttpContextAccessor();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IHostApplicationLifetime lifetime)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            app.UseRouting();
            // Runs after UseRouting and before the endpoints are mapped, passing the accessor
            // registered in ConfigureServices; GetRequiredService throws if that registration is
            // removed.
            AppContext.Configure(app.ApplicationServices.GetRequiredService<IHttpContextAccessor>(), env);
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapGet("/", async context =>
                {
                    await context.Response.WriteAsync("Hello World!");
                });
            });
            // Register the callback to the ApplicationLifetime events.
            lifetime.ApplicationStarted.Register(OnAppStarted);
            lifetime.ApplicationStopping.Register(OnAppStopping);
            lifetime.ApplicationStopped.Register(OnAppStopped);
        }

        private void OnAppStarted()
        {
            Logger.Log("####Application Starting####");
            // Settings is loaded only when the host reports it has started, after the pipeline has
            // been built rather than during Configure.
            Settings.Initialize(Configuration);
        }

        private void OnAppStopping()
        {
            Logger.Log("####Application Stopping####");
        }

        private void OnAppStopped()
        {
            Logger.Log("####Application Stopped####");
        }
    }
}
