using DataBrowser.Config;
using DataBrowser.Flow;
using DataCommon;
using Microsoft.AspNetCore.SignalR.Client;
using System.Collections.Concurrent;

namespace DataBrowser.Data
{
    /// <summary>
    /// The link to the data server's hub: the server pushes each user's cookies and starts flows
    /// on this client.
    /// </summary>
    public class SignalRManager
    {
        public static SignalRManager Instance { get; } = new SignalRManager();

        private HubConnection? m_Connection;

        private readonly ConcurrentDictionary<string, bool> m_CookieReceived = new ConcurrentDictionary<string, bool>();

        private SignalRManager()
        {
        }

        /// <summary>
        /// Connects to the hub at url, replacing an earlier connection, and logs this client in;
        /// after a reconnect it logs in again.
        /// </summary>
        public async Task Login(string url, string businessType, string enterpriseId, int capacity)
        {
            try
            {
                var connection = new HubConnectionBuilder().WithUrl(url).WithAutomaticReconnect().Build();
                connection.On<string, string>("UpdateCookie", async (userName, cookie) =>
                {
                    await CookieManager.Instance.UpdateCookieFromServer(userName, cookie);
                    m_CookieReceived[userName] = true;
                });
                connection.On<StartLocalTaskRequest, string>("StartLocalTask", StartLocalTaskForSignalR);
                connection.Reconnected += _ => connection.InvokeAsync("Login", ClientConfig.Instance.ClientId, businessType, enterpriseId, capacity);

                var old = Interlocked.Exchange(ref m_Connection, connection);
                if (old != null)
                {
                    await old.DisposeAsync();
                }
                await connection.StartAsync();
                await connection.InvokeAsync("Login", ClientConfig.Instance.ClientId, businessType, enterpriseId, capacity);
                Log.Info($"SignalR login {url}");
            }
            catch (Exception e)
            {
                Log.Warn($"SignalR Login exception: {e}");
            }
        }

        public bool IsConnected()
        {
            return m_Connection?.State == HubConnectionState.Connected;
        }

        public bool IsCookieReceived(string userName)
        {
            return m_CookieReceived.ContainsKey(userName);
        }

        /// <summary>
        /// Runs the definition without a window in request.StoreName and returns the task's result,
        /// or "" when no such definition is loaded.
        /// </summary>
        public async Task<string> StartLocalTaskForSignalR(StartLocalTaskRequest request)
        {
            var definition = AppConfig.Instance.Definitions.FirstOrDefault(d => d.Id == request.DefinitionId);
            if (definition == null)
            {
                Log.Warn($"StartLocalTask: definition {request.DefinitionId} not loaded");
                return string.Empty;
            }
            if (string.IsNullOrEmpty(request.TaskId))
            {
                request.TaskId = Guid.NewGuid().ToString("N");
            }
            if (string.IsNullOrEmpty(request.WindowName))
            {
                request.WindowName = Guid.NewGuid().ToString("N");
            }
            var parameters = request.Parameters.Select(p => new Parameter() { Key = p.Key, Value = p.Value }).ToList();
            return await definition.Start(request.WindowName, request.StoreName, parameters, request.TaskId).Execute();
        }
    }
}
