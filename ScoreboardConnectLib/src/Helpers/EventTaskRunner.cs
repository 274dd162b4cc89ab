namespace ScoreboardConnectLib.Helpers
{
    public static class EventTaskRunner
    {
        /// <summary>
        /// Runs work started from an event handler; a failure is logged under the given name
        /// instead of being lost.
        /// </summary>
        public static async Task SafeRun(Func<Task> action, string name)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                ConnectLogger.Singleton.Error($"{name} failed: {ex.Message}", ex);
            }
        }
    }
}
