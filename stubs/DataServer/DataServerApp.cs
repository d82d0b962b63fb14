// Plain stand-in for the data server, which commands the clients and can't be had here. It keeps
// what one server needs in memory: the configuration package (a folder zipped on each request, or
// a given password-protected .zip served as it is), each user's cookies, and the logged-in
// clients, on which it can start flows.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using DataCommon;
using DataServer.Models.Device;
using Microsoft.AspNetCore.SignalR;

namespace DataServer
{
    public class ServerState
    {
        public ServerState(string configSource, string seed)
        {
            ConfigSource = configSource;
            Seed = seed ?? string.Empty;
        }

        public string ConfigSource { get; }

        /// <summary>
        /// The seed of a .zip package's password; a zipped folder has none.
        /// </summary>
        public string Seed { get; }

        /// <summary>
        /// ClientId to SignalR connection id.
        /// </summary>
        public ConcurrentDictionary<string, string> Clients { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// User name to cookie JSON.
        /// </summary>
        public ConcurrentDictionary<string, string> Cookies { get; } = new ConcurrentDictionary<string, string>();

        public byte[] GetPackage()
        {
            if (File.Exists(ConfigSource))
            {
                return File.ReadAllBytes(ConfigSource);
            }
            using var memory = new MemoryStream();
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.GetFiles(ConfigSource, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    var entry = archive.CreateEntry(Path.GetRelativePath(ConfigSource, file).Replace('\\', '/'));
                    entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using var stream = entry.Open();
                    stream.Write(File.ReadAllBytes(file));
                }
            }
            return memory.ToArray();
        }

        /// <summary>
        /// Derived from the package's content, so a change gives a new version.
        /// </summary>
        public int GetVersion()
        {
            return BitConverter.ToInt32(SHA256.HashData(GetPackage()), 0) & int.MaxValue;
        }
    }

    public class DeviceHub : Hub
    {
        private readonly ServerState m_State;

        public DeviceHub(ServerState state)
        {
            m_State = state;
        }

        /// <summary>
        /// Records the client and sends it the cookies held for every user.
        /// </summary>
        public async Task Login(string clientId, string businessType, string enterpriseId, int capacity)
        {
            m_State.Clients[clientId] = Context.ConnectionId;
            Console.WriteLine($"client {clientId} login: {businessType} {enterpriseId} {capacity}");
            foreach (var pair in m_State.Cookies)
            {
                await Clients.Caller.SendAsync("UpdateCookie", pair.Key, pair.Value);
            }
        }
    }

    public static class DataServerApp
    {
        public static WebApplication Build(string url, string configSource, string seed)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Services.AddSignalR();
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            builder.Services.AddSingleton(new ServerState(configSource, seed));
            var app = builder.Build();
            app.MapHub<DeviceHub>("/hub");

            app.MapPost("/Device/GetConfigs", (GetConfigsRequest request, HttpRequest http, ServerState state) => new GetConfigsResponse()
            {
                Version = state.GetVersion(),
                Url = $"{http.Scheme}://{http.Host}/Device/GetConfigPackage",
                Encrypt = File.Exists(state.ConfigSource) ? state.Seed : string.Empty,
            });
            app.MapGet("/Device/GetConfigPackage", (ServerState state) => Results.File(state.GetPackage(), "application/zip"));

            app.MapPost("/Device/UpdateAndPushCookie", async (UpdateCookieRequest request, ServerState state, IHubContext<DeviceHub> hub) =>
            {
                state.Cookies[request.UserName] = request.Cookie;
                var except = state.Clients.TryGetValue(request.ClientId ?? string.Empty, out var connectionId) ? new[] { connectionId } : Array.Empty<string>();
                await hub.Clients.AllExcept(except).SendAsync("UpdateCookie", request.UserName, request.Cookie);
                return new BaseResponse() { Code = 0, Message = "OK" };
            });

            app.MapPost("/Device/UploadCrashLog", (UploadCrashLogRequest request) =>
            {
                Console.WriteLine($"crash of {request.ClientId} {request.Version} exit:{request.Exit}: {request.Message}\n{request.StackTrace}\n{request.InnerException}");
                return new BaseResponse() { Code = 0, Message = "OK" };
            });

            // Runs a flow on a logged-in client and answers its result.
            app.MapPost("/Device/StartLocalTask/{clientId}", async (string clientId, StartLocalTaskRequest request, ServerState state, IHubContext<DeviceHub> hub) =>
            {
                if (!state.Clients.TryGetValue(clientId, out var connectionId))
                {
                    return Results.NotFound($"client {clientId} is not logged in");
                }
                var result = await hub.Clients.Client(connectionId).InvokeAsync<string>("StartLocalTask", request, CancellationToken.None);
                return Results.Text(result);
            });
            return app;
        }

        /// <summary>
        /// DataServer [url] [config folder or .zip] [password seed of the .zip]
        /// </summary>
        public static async Task Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5000";
            var configSource = args.Length > 1 ? args[1] : "Configs";
            var seed = args.Length > 2 ? args[2] : string.Empty;
            await Build(url, configSource, seed).RunAsync();
        }
    }
}
