using DataBrowser.Flow;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DataBrowser.Data
{
    //网页缓存工具

    public class CacheManager
    {
        public static CacheManager Instance { get; } = new CacheManager();

        public const string CacheDir = "Cache";

        ConcurrentDictionary<string, DateTime> m_CacheExpire = new ConcurrentDictionary<string, DateTime>();

        DateTime m_SaveTime = new DateTime();

        int m_ChangeCount = 0;

        ConcurrentBag<Regex> m_Filters = new ConcurrentBag<Regex>();

        Random m_Random = new Random();

        CacheManager()
        {
            var path = EnvManager.Instance.GetSavePath(CacheDir);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            Load();
            StartClean();
        }

        /// <summary>
        /// Fire-and-forget loop started from the constructor; an exception thrown here, such as a
        /// file locked during delete, is not caught and ends the sweep.
        /// </summary>
        async void StartClean()
        {
            while (true)
            {
                var files = Directory.GetFiles(EnvManager.Instance.GetSavePath(CacheDir));
                foreach (var file in files)
                {
                    var time = File.GetLastWriteTime(file);
                    // The sweep runs every 5 minutes, and each file gets a random 0 to 59 minute
                    // extension on top of 3 hours, e.g. rate 30/60 gives a cutoff at 3.5 hours
                    // since the last write, so deletions spread out instead of all landing in one
                    // pass.
                    var rate = m_Random.Next(0, 60) / 60d;
                    var span = DateTime.Now - time;
                    if (span.TotalHours > 3 + rate)
                    {
                        File.Delete(file);
                    }
                }
                // Entries are removed while the dictionary is enumerated; ConcurrentDictionary
                // allows this without throwing, though the enumeration may or may not reflect the
                // removals.
                foreach(var pair in m_CacheExpire)
                {
                    // An expired entry survives a random 0 to 59 extra minutes before it is swept
                    // here; HaveLocalCache still rejects it as soon as it expires.
                    var time = m_Random.Next(60);
                    if(pair.Value < DateTime.Now - TimeSpan.FromMinutes(time))
                    {
                        m_CacheExpire.TryRemove(pair.Key, out _);
                        var file = GetSavePath(pair.Key);
                        if(File.Exists(file))
                        {
                            File.Delete(file);
                        }
                    }
                }
                await Task.Delay(TimeSpan.FromMinutes(5));
            }
        }

        bool RecordCacheTime(WebRequest request, WebResponse response)
        {
            var url = request.Uri;
            var method = request.Method;
            var statusCode = response.StatusCode;
            var headers = response.Headers;
            if (method != "GET")
            {
                return false;
            }
            if (statusCode < 200 || statusCode > 299)
            {
                return false;
            }
            if (!NeedRecord(url))
            {
                return false;
            }
            // Only the first header named Cache-Control or Expires is used, in header order; a
            // Cache-Control without max-age returns false even if Expires is also present.
            foreach (var pair in headers)
            {
                var value = pair.Value;
                switch (pair.Key)
                {
                    case "Cache-Control":
                        return RecordCacheControl(url, value, response);
                    case "Expires":
                        return RecordExpire(url, value, response);
                }
            }
            return false;
        }

        void Load()
        {
            var file = EnvManager.Instance.GetSavePath(CacheDir) + ".json";
            if (File.Exists(file))
            {
                // The index lives next to the cache folder as "Cache.json", not inside it, so the
                // file sweep never deletes it.
                var expires = JsonSerializer.Deserialize<ConcurrentDictionary<string, DateTime>>(File.ReadAllText(file));
                foreach (var pair in expires)
                {
                    m_CacheExpire[pair.Key] = pair.Value;
                }
                m_SaveTime= DateTime.Now;
            }
        }

        void Save()
        {
            var file = EnvManager.Instance.GetSavePath(CacheDir) + ".json";
            var json = JsonSerializer.Serialize(m_CacheExpire);
            File.WriteAllText(file, json);
            m_SaveTime = DateTime.Now;
            m_ChangeCount = 0;
        }

        public bool HaveLocalCache(string url)
        {
            if (!m_CacheExpire.TryGetValue(url, out var expire))
            {
                return false;
            }
            if (expire < DateTime.Now)
            {
                m_CacheExpire.TryRemove(url, out _);
                var path = GetSavePath(url);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return false;
            }
            return true;
        }

        public bool RecordExpire(string url, string expire, WebResponse response)
        {
            // "R" is the RFC 1123 pattern; any other date format throws and the exception reaches
            // SaveCache's caller.
            var expireTime = DateTime.ParseExact(expire, "R", CultureInfo.InvariantCulture);
            return UpdateExpire(url, expireTime, response);
        }

        public bool RecordCacheControl(string url, string value, WebResponse response)
        {
            foreach (var pair in value.Split(','))
            {
                var splits = pair.Split('=');
                if (splits[0].Trim().ToLower() == "max-age")
                {
                    // Only max-age is honoured; a missing or non-numeric value after '=' throws
                    // rather than being skipped.
                    var seconds = int.Parse(splits[1].Trim());
                    var expireTime = DateTime.Now + TimeSpan.FromSeconds(seconds);
                    return UpdateExpire(url, expireTime, response);
                }
            }
            return false;
        }

        string GetSavePath(string url)
        {
            var path = EnvManager.Instance.GetSavePath(CacheDir);
            using (var md5 = MD5.Create())
            {
                // The file name is the uppercase hex MD5 of the URL, giving one fixed-length file
                // per URL regardless of characters in it.
                var hash = BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(url))).Replace("-", string.Empty);
                return Path.Combine(path, hash);
            }
        }

        public void SaveCache(WebRequest request, WebResponse response)
        {
            if(request == null || response == null)
            {
                return;
            }
            if (RecordCacheTime(request, response))
            {
                TrySave();
            }
        }

        public WebResponse LoadCache(string url)
        {
            try
            {
                var path = GetSavePath(url);
                if (!File.Exists(path))
                {
                    return null;
                }
                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<WebResponse>(json);
            }
            catch
            {
                return null;
            }
        }

        bool UpdateExpire(string url, DateTime expireTime, WebResponse response)
        {
            // A time already past, such as max-age=0, removes any stored copy instead of caching
            // it; either way the call counts as a change and returns true.
            if (expireTime > DateTime.Now)
            {
                m_CacheExpire[url] = expireTime;
                var path = GetSavePath(url);
                var json = JsonSerializer.Serialize(response);
                File.WriteAllText(path, json);
            }
            else
            {
                m_CacheExpire.TryRemove(url, out _);
                var path = GetSavePath(url);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            return true;
        }

        void TrySave()
        {
            // The index is written at most every 30 seconds or after more than 50 changes, so a
            // crash can lose recent expiry records while their response files remain.
            if ((DateTime.Now - m_SaveTime).TotalSeconds > 30)
            {
                Save(); return;
            }
            if ((Interlocked.Increment(ref m_ChangeCount) > 50))
            {
                Save(); return;
            }
        }

        public void AddFilter(Regex regex)
        {
            if (m_Filters.Any(t => t.ToString() == regex.ToString()))
            {
                return;
            }
            m_Filters.Add(regex);
        }

        internal bool NeedRecord(string url)
        {
            if (!url.StartsWith("http"))
            {
                return false;
            }
            // With no filters added, nothing is recorded.
            return m_Filters.Any(f => f.IsMatch(url));
        }

        internal void Delete(string url)
        {
            m_CacheExpire.TryRemove(url, out _);
            var path = GetSavePath(url);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            TrySave();
        }
    }
}
