// Plain stand-in for the UKey device driver, which can't be had: the keys "plugged in" are the
// entries of Ukeys.json beside the program, read on every call.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Ukey
{
    public class UkeyInfo
    {
        public string Province { get; set; }

        public string UserId { get; set; }

        public string DeviceId { get; set; }
    }

    public static class UkeyDriver
    {
        public static List<UkeyInfo> GetKeys()
        {
            var file = Path.Combine(Path.GetDirectoryName(System.Environment.ProcessPath) ?? string.Empty, "Ukeys.json");
            if (!File.Exists(file))
            {
                return new List<UkeyInfo>();
            }
            return JsonSerializer.Deserialize<List<UkeyInfo>>(File.ReadAllText(file)) ?? new List<UkeyInfo>();
        }
    }
}
