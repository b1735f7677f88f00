/*
 * Sets up the ASP.NET Core host for a web app that serves MVC controllers and an Angular
 * single-page client, and runs ScpHealthCheckBackgroundService alongside them. The runtime calls
 * the constructor, then ConfigureServices to register services, then Configure to build the
 * request pipeline in order.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SpaServices.AngularCli;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using FentaTor.DicomAgent.Application.Extensions;
using FentaTor.DicomAgent.Application.Scps.Jobs;
using FentaTor.DicomAgent.Infrastructure.Extensions;

namespace FentaTor.DicomAgent.Web
{
  public class Startup
  {
    public Startup(IConfiguration configuration, IWebHostEnvironment env)
    {
      if (configuration == null)
      {
        throw new ArgumentNullException(nameof(configuration));
      }
      if (env == null)
      {
        throw new ArgumentNullException(nameof(env));
      }
      Configuration = configuration;
      // Makes relative file paths resolve against the content root instead of the directory the
      // process was started from.
      System.IO.Directory.SetCurrentDirectory(env.ContentRootPath);
    }

    public IConfiguration Configuration { get; }

    // This method gets called by the runtime. Use this method to add services to the container.
    public void ConfigureServices(IServiceCollection services)
    {
      services.AddApplication();
      services.AddInfrastructureServices(Configuration);

      services.AddHttpContextAccessor();
      services.AddControllersWithViews();

      // In production, the Angular files will be served from this directory
      services.AddSpaStaticFiles(configuration =>
      {
        configuration.RootPath = "ClientApp/dist";
      });

      // Runs ScpHealthCheckBackgroundService in the background for as long as the host runs.
      services.AddHostedService<ScpHealthCheckBackgroundService>();
    }

    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
      if (env.IsDevelopment())
      {
        app.UseDeveloperExceptionPage();
      }
      else
      {
        app.UseExceptionHandler("/Error");
      }
      app.UseStaticFiles();
      // Built files from ClientApp/dist are served only outside development, where the Angular CLI
      // server supplies them instead.
      if (!env.IsDevelopment())
      {
        app.UseSpaStaticFiles();
      }

      app.UseRouting();

      app.UseEndpoints(endpoints =>
      {
        // The controller segment is required and the action defaults to Index, so a path such as
        // /X routes to X's Index action with no id.
        endpoints.MapControllerRoute(
                  name: "default",
                  pattern: "{controller}/{action=Index}/{id?}");
      });

      // Registered last, so any request that no static file or controller route handled falls
      // through to the Angular app.
      app.UseSpa(spa =>
      {
        spa.Options.SourcePath = "ClientApp";

        if (env.IsDevelopment())
        {
          spa.UseAngularCliServer(npmScript: "start");
        }
      });
    }
  }
}
