namespace ScoreboardConnectLib.Exceptions
{
    public class WorkerException : Exception
    {
        public WorkerException(string message, Exception? inner = null) : base(message, inner)
        {
        }

        /// <summary>When set, the program shows the error to the user.</summary>
        public bool NotifyUser { get; set; }
        public string? Caption { get; set; }
    }
}
