using System.Text.Json;
using System.Text.Json.Serialization;

namespace DataBrowser.Config
{
    /// <summary>
    /// Optional functions that ClientConfig.json can switch on.
    /// </summary>
    public enum Function
    {
        SaveToAppFolder,
    }

    public class CommonConfig
    {
        public int WebServerPort { get; set; } = 5010;

        public string CacheDir { get; set; } = string.Empty;

        public bool UseProxy { get; set; }

        public string ProxyAddress { get; set; } = string.Empty;

        public bool UseServerConfig { get; set; } = true;

        public string SubmitUrl { get; set; } = string.Empty;

        public string Version { get; set; } = "1.0.0";

        public bool WriteScriptLog { get; set; }

        public bool SupportShareIp { get; set; }

        /// <summary>
        /// The page the main window opens at start.
        /// </summary>
        public string StartPage { get; set; } = "about:blank";
    }

    /// <summary>
    /// The client's settings, read once from ClientConfig.json beside the executable; every
    /// setting keeps its default when the file or the entry is absent.
    /// </summary>
    public class ClientConfig
    {
        public static ClientConfig Instance { get; } = Load();

        public string ClientId { get; set; } = Environment.MachineName;

        public CommonConfig CommonConfig { get; set; } = new CommonConfig();

        public List<Function> Functions { get; set; } = new List<Function>();

        /// <summary>
        /// Domains whose pages may call the host API; an empty list allows every page.
        /// </summary>
        public List<string> AllowedDomains { get; set; } = new List<string>();

        public bool IsFunctionEnabled(Function function)
        {
            return Functions.Contains(function);
        }

        /// <summary>
        /// True when the url's host is a listed domain or lies under one, e.g. "a.example.com"
        /// under "example.com".
        /// </summary>
        public bool IsAllowedDomain(string url)
        {
            if (!AllowedDomains.Any())
            {
                return true;
            }
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }
            return AllowedDomains.Any(d => uri.Host.Equals(d, StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
        }

        static ClientConfig Load()
        {
            var file = Path.Combine(Path.GetDirectoryName(Wellalia.Utility.Path.GetExePath()) ?? string.Empty, "ClientConfig.json");
            if (!File.Exists(file))
            {
                return new ClientConfig();
            }
            var options = new JsonSerializerOptions();
            options.Converters.Add(new JsonStringEnumConverter());
            return JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(file), options) ?? new ClientConfig();
        }
    }
}
