/*
 * Stand-in for the capture service that the SDK calls (a server with sign-in; not rebuilt). It
 * serves a data folder: users.json (email, password, accountName, displayName, picture) and
 * captures/<id>/ folders (captureinfo.json, depth.dat, the video, thumbnail.png). Sessions live in
 * memory. Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:PORT [--data DIR]
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorvaRa.ServiceStandIn
{
    public static class Program
    {
        const string SessionCookie = "session";

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// The data folder is the "data" option, else the copy of stubs/Server/data beside the program.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            string dataFolder = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");
            string capturesFolder = Path.Combine(dataFolder, "captures");
            var sessions = new ConcurrentDictionary<string, JsonNode>();
            WebApplication app = builder.Build();

            JsonNode SignedInUser(HttpContext context)
            {
                string token = context.Request.Cookies[SessionCookie];
                return token != null && sessions.TryGetValue(token, out JsonNode user) ? user : null;
            }

            string CaptureFolder(string id)
            {
                string folder = Path.Combine(capturesFolder, id);
                return id == Path.GetFileName(id) && Directory.Exists(folder) ? folder : null;
            }

            app.MapPost("/app/api/users/login", (SignInRequest request, HttpContext context) =>
            {
                JsonArray users = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "users.json"))).AsArray();
                JsonNode match = users.FirstOrDefault(u => (string)u["email"] == request.email && (string)u["password"] == request.password);
                if (match == null)
                {
                    return Error(StatusCodes.Status401Unauthorized, "Wrong email or password");
                }
                var user = new JsonObject
                {
                    ["accountName"] = (string)match["accountName"],
                    ["displayName"] = (string)match["displayName"],
                    ["picture"] = (string)match["picture"]
                };
                string token = Guid.NewGuid().ToString("N");
                sessions[token] = user;
                context.Response.Cookies.Append(SessionCookie, token);
                return Results.Json(new { user, message = "Signed in" });
            });

            app.MapGet("/app/api/me", (HttpContext context) =>
            {
                JsonNode user = SignedInUser(context);
                return user == null ? Error(StatusCodes.Status401Unauthorized, "Not signed in") : Results.Json(new { user });
            });

            app.MapGet("/app/api/me/captures", (HttpContext context) =>
            {
                if (SignedInUser(context) == null)
                {
                    return Error(StatusCodes.Status401Unauthorized, "Not signed in");
                }
                string baseUrl = $"{context.Request.Scheme}://{context.Request.Host}/app/api/captures/";
                var captures = Directory.GetDirectories(capturesFolder).Order().Select(folder =>
                {
                    string id = Path.GetFileName(folder);
                    JsonNode info = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "captureinfo.json")));
                    FileInfo[] files = new DirectoryInfo(folder).GetFiles();
                    return new
                    {
                        id,
                        name = (string)info["name"],
                        thumbnail = baseUrl + id + "/thumbnail",
                        downloadUrl = baseUrl + id + "/download",
                        size = files.Sum(f => f.Length),
                        updatedAt = new DateTimeOffset(files.Max(f => f.LastWriteTimeUtc)).ToUnixTimeSeconds(),
                        length = ((int?)info["totalFrame"] ?? 0) / ((float?)info["fps"] ?? 30)
                    };
                });
                return Results.Json(new { captures });
            });

            app.MapGet("/app/api/captures/{id}/download", (string id) =>
            {
                string folder = CaptureFolder(id);
                if (folder == null)
                {
                    return Error(StatusCodes.Status404NotFound, "No such capture");
                }
                var zip = new MemoryStream();
                ZipFile.CreateFromDirectory(folder, zip);
                return Results.File(zip.ToArray(), "application/zip", id + ".zip");
            });

            app.MapGet("/app/api/captures/{id}/thumbnail", (string id) =>
            {
                string folder = CaptureFolder(id);
                return folder == null ? Error(StatusCodes.Status404NotFound, "No such capture") : Results.File(Path.Combine(folder, "thumbnail.png"), "image/png");
            });

            return app;
        }

        static IResult Error(int status, string message)
        {
            return Results.Json(new { code = status, message }, statusCode: status);
        }

        record SignInRequest(string email, string password);
    }
}
