// Stand-in for the FentaTor cloud: accepts one client's credentials, lists its workspaces, keeps uploaded DICOM files on disk and reports their processing status.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FentaTorServer
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var app = Build(args);
            await app.StartAsync();
            Console.WriteLine($"FentaTor stand-in listening on {string.Join(", ", app.Urls)}");
            await app.WaitForShutdownAsync();
        }

        /// <summary>
        /// Settings (command line only): --urls, --Credentials (a JSON file with "id" and "secret",
        /// read on every request), --Workspaces ("id=Name;id=Name"), --Storage (folder for uploads).
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions { Args = args });
            builder.Configuration.AddCommandLine(args);
            builder.WebHost.UseKestrelCore();
            builder.Services.AddRoutingCore();

            string Setting(string key) => builder.Configuration[key] ?? throw new ArgumentException($"--{key} is required.");
            var credentialsFile = Setting("Credentials");
            var workspaces = Setting("Workspaces").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(w => w.Split('=', 2)).ToDictionary(w => w[0], w => w[^1]);
            var storage = Directory.CreateDirectory(Setting("Storage")).FullName;

            var app = builder.Build();

            // Every call but the domain status needs "Authorization: Basic base64(id:secret)".
            app.Use(async (context, next) =>
            {
                if (context.Request.Path != "/api/domain/status")
                {
                    using var credentials = JsonDocument.Parse(File.ReadAllText(credentialsFile));
                    var idAndSecret = $"{credentials.RootElement.GetProperty("id").GetString()}:{credentials.RootElement.GetProperty("secret").GetString()}";
                    if (context.Request.Headers.Authorization != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(idAndSecret)))
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        await context.Response.WriteAsync("The client id or secret is not accepted.");
                        return;
                    }
                }
                await next(context);
            });

            app.MapGet("/api/domain/status", () => Directory.Exists(storage)
                ? Results.Json(new { status = "ok" })
                : Results.Json(new { status = $"storage folder {storage} is missing" }, statusCode: StatusCodes.Status503ServiceUnavailable));

            app.MapGet("/api/credentials", () => Results.Json(new { status = "valid" }));

            app.MapGet("/api/workspaces", () => Results.Json(workspaces.Select(w => new { id = w.Key, name = w.Value })));

            // The body is the DICOM file as it is.
            app.MapPost("/api/workspaces/{workspaceId}/uploads", async (string workspaceId, HttpRequest request) =>
            {
                if (!workspaces.ContainsKey(workspaceId))
                {
                    return Results.NotFound($"Workspace '{workspaceId}' not found.");
                }
                var id = Guid.NewGuid().ToString("N");
                var folder = Directory.CreateDirectory(Path.Combine(storage, workspaceId)).FullName;
                using (var file = File.Create(Path.Combine(folder, id + ".dcm")))
                {
                    await request.Body.CopyToAsync(file);
                }
                return Results.Json(new { id });
            });

            // The body is a JSON array of upload ids; a DICOM Part 10 file (128-byte preamble, then
            // "DICM") is "completed", anything else "failed".
            app.MapPost("/api/workspaces/{workspaceId}/uploads/status", (string workspaceId, [FromBody] string[] ids) =>
            {
                var paths = ids.Select(id => Path.Combine(storage, workspaceId, id + ".dcm")).ToList();
                var missing = ids.Where((id, i) => !File.Exists(paths[i])).ToList();
                if (missing.Count > 0)
                {
                    return Results.NotFound($"Uploads not found in workspace '{workspaceId}': {string.Join(", ", missing)}");
                }
                return Results.Json(ids.Select((id, i) => new { id, status = IsPart10(paths[i]) ? "completed" : "failed" }));
            });

            return app;
        }

        private static bool IsPart10(string path)
        {
            var head = new byte[132];
            using var file = File.OpenRead(path);
            return file.ReadAtLeast(head, head.Length, false) == head.Length && Encoding.ASCII.GetString(head, 128, 4) == "DICM";
        }
    }
}
