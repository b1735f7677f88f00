/*
 * Starts the agent host, which can run as a Windows service. A bootstrap Serilog logger that
 * writes only Fatal events to the Windows event log covers startup. The host is then built from
 * appsettings.json with a configuration-driven Serilog logger. InitializeAsync migrates the
 * database, sets the temporary DICOM store path, registers a private SOP class UID and starts all
 * SCP services before the host runs.
 */
using System;
using System.Threading.Tasks;
using Dicom;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Infrastructure;
using FentaTor.DicomAgent.Infrastructure.Scp;
using Serilog;
using Serilog.Events;

namespace FentaTor.DicomAgent.Web
{
  public class Program
  {
    public static async Task Main(string[] args)
    {
      AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
      {
        Log.Fatal((Exception)e.ExceptionObject, "Encountered an unhandled exception");
      };
      TaskScheduler.UnobservedTaskException += (sender, e) =>
      {
        Log.Debug(e.Exception, "Encountered an unobserved task exception");
      };
      // Runs for every thrown exception, including ones caught later, so Debug output can contain
      // errors that were handled.
      AppDomain.CurrentDomain.FirstChanceException += (sender, e) =>
      {
        Log.Debug(e.Exception, "Encountered an exception");
      };
      // Covers failures before the host exists. UseSerilog below replaces Log.Logger because
      // preserveStaticLogger is false.
      Log.Logger = new LoggerConfiguration()
        .Enrich.With(new Log4NetLevelMapperEnricher())
        .Enrich.FromLogContext()
        .WriteTo.EventLog("FentaTor DICOM Agent", logName: "Application", manageEventSource: false, restrictedToMinimumLevel: LogEventLevel.Fatal)
        .CreateLogger();
      try
      {
        var host = CreateHostBuilder(args).Build();
        await InitializeAsync(host);
        await host.RunAsync();
      }
      catch (Exception ex)
      {
        Log.Fatal(ex, "Error starting application: " + ex.Message);
        // Failures in build, initialization or run are all logged here and end the process with
        // exit code 1.
        Environment.ExitCode = 1;
      }
      finally
      {
        Log.CloseAndFlush();
      }
    }

    public static async Task InitializeAsync(IHost host)
    {
      using (var scope = host.Services.CreateScope())
      {
        var services = scope.ServiceProvider;
        var configuration = services.GetRequiredService<IConfiguration>();

        var dbContext = services.GetRequiredService<ScpServiceContext>();
        // Pending migrations are applied before the SCP services are started at the end of this
        // scope.
        dbContext.Database.Migrate();

        var scpMgr = services.GetRequiredService<ICStoreScpMgr>();
        scpMgr.SetTemporaryDicomStorePath(Environment.ExpandEnvironmentVariables(configuration.GetSection("TemporaryDicomStorePath").Value));

        // Register a private UID for Varian Ethos RT Plan storage
        DicomUID varianEthosRtPlan = new DicomUID("1.2.246.352.70.1.70", "PrivateRTPlanStorageVarianEthos", DicomUidType.SOPClass, false);
        // Registration lets the DICOM library recognize this SOP class UID.
        DicomUID.Register(varianEthosRtPlan);

        var mediator = services.GetRequiredService<IMediator>();
        await mediator.Send(new StartAllScpServicesCommand());
      }
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
        .ConfigureAppConfiguration((context, builder) =>
        {
          string path = System.IO.Path.Combine(AppContext.BaseDirectory, "appsettings.json");
          // Later sources override earlier ones, so environment variables and then command-line
          // arguments win over the JSON file. The file is located through the base directory
          // rather than the working directory.
          builder.AddJsonFile(path, optional: false, reloadOnChange: true)
          .AddEnvironmentVariables()
          .AddCommandLine(args);
        })
        .UseSerilog((HostBuilderContext hosting, LoggerConfiguration loggerConfig) =>
        {
          // writeToProviders false keeps events from also going to other Microsoft logging
          // providers.
          loggerConfig
          .Enrich.With(new Log4NetLevelMapperEnricher())
          .ReadFrom.Configuration(hosting.Configuration);
        }, preserveStaticLogger: false, writeToProviders: false)
        .UseWindowsService()
        .ConfigureWebHostDefaults(webBuilder =>
        {
          webBuilder.UseStartup<Startup>();
        });
  }
}
