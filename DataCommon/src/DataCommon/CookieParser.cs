using System;
using System.Globalization;
using System.IO;
using System.Net;

namespace DataCommon
{
    public static class CookieParser
    {
        /// <summary>
        /// Tries the three GMT date formats first, read as UTC. Any exception leads to
        /// DateTime.MinValue, so a bad Expires value gives an already-expired cookie rather than an
        /// error.
        /// </summary>
        private static DateTime ParseCookieTime(string str)
        {
            try
            {
                var dateTimeFormats = new[]
                {
                    "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                    "ddd, dd-MMM-yy HH:mm:ss 'GMT'",
                    "ddd, dd-MMM-yyyy HH:mm:ss 'GMT'",
                };

                if (DateTime.TryParseExact(str, dateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time))
                {
                    return time;
                }

                if (int.TryParse(str, out var seconds))
                {
                    return DateTime.Now.AddSeconds(seconds);
                }
                else
                {
                    return DateTime.Parse(str);
                }
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Parses one Set-Cookie header value. Domain defaults to the request host, and Path
        /// defaults to the request path's directory, for example "/a/b/c?x=1" gives "/a/b". The
        /// first segment is name=value, and later segments are attributes.
        /// </summary>
        public static Cookie Parse(Uri url, string value)
        {
            var cookie = new Cookie() { Domain = url.Host };
            var path = url.PathAndQuery.Split('?')[0];
            if (path != "/")
            {
                // Path.GetDirectoryName uses backslashes on Windows, so they are turned back into
                // URL slashes.
                path = Path.GetDirectoryName(path).Replace('\\', '/');
            }

            cookie.Path = path;

            // Empty segments, as in "a=1;;path=/", are skipped. Because of that, index 0 is always
            // the first non-empty segment.
            var list = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < list.Length; i++)
            {
                var t = list[i];
                var p = t.IndexOf("=");
                // A segment without '=' is a flag attribute such as "Secure": all of it is the name.
                var name = t.Trim();
                var val = string.Empty;
                if (p != -1)
                {
                    name = t.Substring(0, p).Trim();
                    val = t.Substring(p + 1).Trim();
                }

                if (i == 0)
                {
                    // If the first segment has no '=', the cookie keeps no name or value.
                    if (p != -1 && !string.IsNullOrEmpty(name))
                    {
                        cookie.Name = name;
                        cookie.Value = val;
                    }
                }
                else
                {
                    switch (name.ToLower())
                    {
                        case "domain":
                            // A leading dot is added when missing, for example "example.com"
                            // becomes ".example.com".
                            if (!val.StartsWith("."))
                            {
                                cookie.Domain = "." + val;
                            }
                            else
                            {
                                cookie.Domain = val;
                            }

                            break;
                        case "path":
                            cookie.Path = val;
                            break;
                        case "expires":
                            cookie.Expires = ParseCookieTime(val);
                            break;
                        case "max-age":
                            // int.Parse throws on a non-numeric max-age, and that exception is not
                            // caught here. When both attributes are present, whichever of expires
                            // or max-age comes later wins.
                            cookie.Expires = DateTime.Now.AddSeconds(int.Parse(val));
                            break;
                        case "secure":
                            cookie.Secure = true;
                            break;
                        case "httponly":
                            cookie.HttpOnly = true;
                            break;
                    }
                }
            }
            return cookie;
        }

    }
}
