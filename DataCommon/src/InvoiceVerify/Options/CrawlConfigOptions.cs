using System.Collections.Generic;

namespace InvoiceVerify.Options
{
    /// <summary>
    /// 爬取配置选项
    /// </summary>
    public class CrawlConfigOptions
    {
        /// <summary>
        /// Address of the spider service that the crawl configurations are sent to.
        /// </summary>
        public string SpiderUrl { get; set; }
        public List<CrawlConfig> Configs { get; set; }

    }

    /// <summary>
    /// One crawl entry. StartUrl is where crawling begins, and CrawlConfigId and TaskType identify
    /// the entry to the spider.
    /// </summary>
    public class CrawlConfig
    {

        public string StartUrl { get; set; }

        public string CrawlConfigId { get; set; }

        public string TaskType { get; set; }

    }
}
