using DataBrowser.Data;
using DataCommon;

namespace DataBrowser.Hardware.Ukey
{
    public enum UKeyStatus
    {
        NotFound,
        Present,
    }

    /// <summary>
    /// Answers the page's UKey questions from the keys the driver reports, and checks a user's
    /// login with the "CheckLogin" definition.
    /// </summary>
    public class StatusManager
    {
        public static StatusManager Instance { get; } = new StatusManager();

        private StatusManager()
        {
        }

        public Task<UKeyStatus> CheckUKey(string province, string userId)
        {
            return Task.FromResult(FindKey(province, userId) == null ? UKeyStatus.NotFound : UKeyStatus.Present);
        }

        public Task<string> GetUKeyId(string province, string userId)
        {
            return Task.FromResult(FindKey(province, userId)?.DeviceId ?? string.Empty);
        }

        /// <summary>
        /// Runs "CheckLogin" without a window in the user's store; "" when it is not loaded.
        /// </summary>
        public Task<string> CheckLogin(string province, string userName)
        {
            return SignalRManager.Instance.StartLocalTaskForSignalR(new StartLocalTaskRequest()
            {
                DefinitionId = "CheckLogin",
                StoreName = userName,
                Parameters = new Dictionary<string, string>() { ["province"] = province, ["userName"] = userName },
            });
        }

        private static global::Ukey.UkeyInfo? FindKey(string province, string userId)
        {
            return global::Ukey.UkeyDriver.GetKeys().FirstOrDefault(k => k.Province == province && k.UserId == userId);
        }
    }
}
