namespace DataServer.Models.Device
{
    /// <summary>
    /// Asks the server for the configuration package; Version is the one the client holds.
    /// </summary>
    public class GetConfigsRequest
    {
        public int Version { get; set; }
    }

    /// <summary>
    /// The current configuration version, the package's Url and the seed of its password (empty
    /// for a package without one).
    /// </summary>
    public class GetConfigsResponse
    {
        public int Version { get; set; }

        public string Url { get; set; }

        public string Encrypt { get; set; }
    }
}
