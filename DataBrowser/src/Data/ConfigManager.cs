using DataBrowser.Config;
using DataServer.Models.Device;
using DataCommon;
using SharpCompress.Archives;
using SharpCompress.Readers;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using System.Net.Http;

namespace DataBrowser.Data
{
    public class ConfigManager
    {
        public int LocalVersion { get; set; } = 0;

        public static ConfigManager Instance { get; } = new ConfigManager();

        public static Dictionary<string, string> Configs { get; private set; } = new Dictionary<string, string>();

        private ConfigManager()
        {

        }

        public async Task GetConfig()
        {
            // Not awaited: the ten-minute polling loop runs in the background while the first
            // forced update is awaited.
            CheckVersion();
            await UpdateLocalConfig(true);
        }

        /// <summary>
        /// The configuration without a server (UseServerConfig false): every .xml file of the
        /// Configs folder beside the program, keyed by its full path.
        /// </summary>
        public void LoadLocalConfig()
        {
            var folder = Path.Combine(Path.GetDirectoryName(Wellalia.Utility.Path.GetExePath()) ?? string.Empty, "Configs");
            AppConfig.Instance.Clear();
            if (Directory.Exists(folder))
            {
                foreach (var file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
                {
                    AppConfig.Instance.Load(file, File.ReadAllText(file));
                }
            }
            DataManager.Instance.InitConfig();
        }

        async Task CheckVersion()
        {
            while (true)
            {
                // The first periodic check happens ten minutes after start; the forced update
                // covers startup.
                await Task.Delay(10 * 60 * 1000);
                await UpdateLocalConfig(false);
            }
        }

        async Task UpdateLocalConfig(bool forceUpdate)
        {
            var response = await GetConfigFromServer();
            if (response == null)
            {
                return;
            }
            try
            {
                // The server is queried first, and the reply is only discarded afterwards when
                // server config is turned off.
                if (!ClientConfig.Instance.CommonConfig.UseServerConfig)
                {
                    return;
                }

                var version = response.Version;
                Log.Info($"新配置版本:{version}");
                var url = response.Url;
                var passwordSeed = response.Encrypt;
                if (version != LocalVersion || forceUpdate)
                {
                  
                    var newConfigs = new Dictionary<string, string>();
                    Log.Info($"开始下载配置");
                    // The shared handler is passed with disposeHandler false so disposing this
                    // client keeps it usable.
                    using (var client = new HttpClient(DataManager.HttpHandler, false))
                    {
                        await using (var stream = await (await client.GetAsync(url)).Content.ReadAsStreamAsync())
                        {
                            var option = new ReaderOptions();
                            if (!string.IsNullOrEmpty(passwordSeed))
                            {
                                // The archive password is derived from the seed; an empty seed
                                // opens the package without one.
                                option.Password = ConfigEncrypt.GetPassword(passwordSeed);
                            }
                            Log.Info("开始解压配置");
                            using (var archive = ArchiveFactory.Open(stream, option))
                            {
                                foreach (var entry in archive.Entries)
                                {
                                    if (!entry.IsDirectory)
                                    {
                                        using (StreamReader reader = new StreamReader(entry.OpenEntryStream(), Encoding.UTF8))
                                        {
                                            var xml = await reader.ReadToEndAsync();
                                            // Add throws on a duplicate entry key, aborting the
                                            // whole update through the catch below.
                                            newConfigs.Add(entry.Key, xml);
                                        }
                                    }
                                }
                                // Existing config is cleared only once the whole package is read,
                                // so a failed download or extract keeps it. Configs is swapped in
                                // as a complete new dictionary so readers never see a half-filled one.
                                AppConfig.Instance.Clear();
                                Configs = newConfigs;
                                Log.Info("开始加载配置");
                                foreach (var key in Configs.Keys)
                                {
                                    // Only .xml entries are loaded into AppConfig, but all
                                    // non-directory entries stay readable through Configs.
                                    if (Path.GetExtension(key) == ".xml")
                                    {
                                        AppConfig.Instance.Load(key, Configs[key]);
                                    }

                                }
                                DataManager.Instance.InitConfig();
                            }
                        }
                    }
                }
                // Also reached when versions already match; after a failure the version is not
                // updated, so the next poll retries.
                LocalVersion = version;

                Log.Info("配置加载完成");
            }
            catch (Exception ex)
            {
                Log.Warn("更新配置错误:" + ex.Message);
            }
        }

        async Task<GetConfigsResponse> GetConfigFromServer()
        {
            try
            {
                string submitUrl = ClientConfig.Instance.CommonConfig.SubmitUrl;
                if (string.IsNullOrEmpty(submitUrl))
                {
                    return null;
                }
                // A URL with a query string is used as given; otherwise the fixed endpoint path is
                // appended.
                if (!submitUrl.Contains("?"))
                {
                    submitUrl += "/Device/GetConfigs";
                }
                Log.Info("开始获取配置信息");
                return await DataManager.PostJson<GetConfigsResponse>(submitUrl, new GetConfigsRequest() { Version = LocalVersion });
            }
            catch (Exception ex)
            {
                Log.Info("获取配置信息失败:" + ex.Message);
            }
            return null;
        }
    }
}
