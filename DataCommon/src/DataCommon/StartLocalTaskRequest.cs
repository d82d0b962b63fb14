using System.Collections.Generic;

namespace DataCommon
{
    /// <summary>
    /// Starts the definition DefinitionId on a client, in the window WindowName and the cookie
    /// store StoreName.
    /// </summary>
    public class StartLocalTaskRequest
    {
        public string TaskId { get; set; }

        public string WindowName { get; set; }

        public string DefinitionId { get; set; }

        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();

        public bool StandAlone { get; set; }

        public string StoreName { get; set; }

        public bool Hide { get; set; }
    }
}
