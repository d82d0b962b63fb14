using DataBrowser.Flow;
using System.Xml.Linq;

namespace DataBrowser.Config
{
    /// <summary>
    /// Settings of a &lt;Config&gt; file: cookie names that never count as a change, and the URL
    /// patterns whose responses the web cache may keep.
    /// </summary>
    public class SiteConfig
    {
        public List<string> IgnoreCookies { get; } = new List<string>();

        public List<string> CacheFilters { get; } = new List<string>();
    }

    /// <summary>
    /// The loaded configuration files. Both lists are replaced, never changed, so a reader can
    /// enumerate them while a load goes on.
    /// </summary>
    public class AppConfig
    {
        public static AppConfig Instance { get; } = new AppConfig();

        private readonly object m_Lock = new object();

        public List<Definition> Definitions { get; private set; } = new List<Definition>();

        public List<SiteConfig> Configs { get; private set; } = new List<SiteConfig>();

        private AppConfig()
        {
        }

        public void Clear()
        {
            lock (m_Lock)
            {
                Definitions = new List<Definition>();
                Configs = new List<SiteConfig>();
            }
        }

        /// <summary>
        /// Loads one configuration file; key is its name, which the steps of a definition use to
        /// find their Source files beside it.
        /// </summary>
        public void Load(string key, string xml)
        {
            var root = XDocument.Parse(xml).Root;
            if (root?.Name == "Definition")
            {
                var definition = new Definition() { SourceFile = key };
                if (definition.Load(xml))
                {
                    lock (m_Lock)
                    {
                        Definitions = new List<Definition>(Definitions) { definition };
                    }
                }
            }
            else if (root?.Name == "Config")
            {
                var config = new SiteConfig();
                var ignoreCookies = root.Element("IgnoreCookies")?.Value;
                if (!string.IsNullOrEmpty(ignoreCookies))
                {
                    config.IgnoreCookies.AddRange(ignoreCookies.Split(','));
                }
                config.CacheFilters.AddRange(root.Element("CacheFilters")?.Elements("Filter").Select(t => t.Value) ?? Enumerable.Empty<string>());
                lock (m_Lock)
                {
                    Configs = new List<SiteConfig>(Configs) { config };
                }
            }
        }
    }
}
