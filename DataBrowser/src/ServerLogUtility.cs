namespace DataBrowser
{
    /// <summary>
    /// Runs an action and logs an exception instead of letting it escape; the result tells whether
    /// the action ran through.
    /// </summary>
    public static class ServerLogUtility
    {
        public static async Task<bool> RunAsync(Func<Task> action)
        {
            try
            {
                await action();
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"ServerLogUtility RunAsync exception: {e}");
                return false;
            }
        }

        public static bool Run(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"ServerLogUtility Run exception: {e}");
                return false;
            }
        }
    }
}
