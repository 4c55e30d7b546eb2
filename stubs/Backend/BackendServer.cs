// Stand-in for the FwESI backend server, which can't be had here. It keeps everything under one root folder:
// downloads are served from it (with Range support), uploads are stored in it. Any bearer token is taken.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Backend
{
    public static class BackendServer
    {
        /// <summary>Usage: Backend ROOT_DIR [URL], URL on loopback, default http://127.0.0.1:5080.</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: Backend ROOT_DIR [URL]");
                return;
            }

            var app = Start(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5080");
            Console.WriteLine("Backend stand-in on " + string.Join(", ", Addresses(app)) + ", root " + Path.GetFullPath(args[0]));
            app.WaitForShutdown();
        }

        public static WebApplication Start(string root, string url)
        {
            root = Path.GetFullPath(root);
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();

            app.Use(async (context, next) =>
            {
                string auth = context.Request.Headers.Authorization.ToString();
                if (!auth.StartsWith("Bearer ") || auth.Length <= "Bearer ".Length)
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                else
                    await next();
            });

            app.MapGet("/api/download/fwesi", (string relativePath) =>
            {
                string? path = Inside(root, relativePath);
                if (path == null) return Results.BadRequest();
                return File.Exists(path) ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
            });

            app.MapPost("/api/upload", (HttpRequest request, string version) => Store(root, version, request));
            app.MapPost("/api/upload/patch", (HttpRequest request, string fromVersion, string toVersion) =>
                Store(root, Path.Combine("patch", fromVersion + "-" + toVersion), request));
            app.MapPost("/api/upload/nightly", (HttpRequest request, string downloadPath) => Store(root, downloadPath, request));
            app.MapPost("/api/upload/pdb", (HttpRequest request, string version) => Store(root, Path.Combine("pdb", version), request));
            app.MapPost("/api/upload/file", (HttpRequest request, string path) => Store(root, path, request));

            app.Start();
            return app;
        }

        public static ICollection<string> Addresses(WebApplication app)
        {
            return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        }

        /// <summary>Stores the multipart part "file" under root/folder/its file name.</summary>
        private static async Task<IResult> Store(string root, string folder, HttpRequest request)
        {
            var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files.GetFile("file") : null;
            if (file == null) return Results.BadRequest();

            string? path = Inside(root, Path.Combine(folder, file.FileName));
            if (path == null) return Results.BadRequest();

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var stream = File.Create(path))
                await file.CopyToAsync(stream);
            return Results.Ok();
        }

        /// <summary>The full path of relativePath under root, or null where it leaves root.</summary>
        private static string? Inside(string root, string relativePath)
        {
            string path = Path.GetFullPath(Path.Combine(root, relativePath.TrimStart('/', '\\')));
            return path.StartsWith(root + Path.DirectorySeparatorChar) ? path : null;
        }
    }
}
