namespace IIS.Actions
{
    /// <summary>
    /// Process-wide static logger; until SetLogger is called, every message is dropped silently.
    /// </summary>
    internal static class Log
    {
        #region Private Fields
        private static ILogger _logger;
        #endregion

        #region Public Methods
        public static void SendMessage(LogLevel level, string message)
        {
            // A null logger is allowed and just turns logging off.
            if (_logger != null)
                _logger.SendMessage(message, level);
        }

        public static void SendMessage(LogLevel level, string format, params object[] args)
        {
            // Formats before the null check, so a bad format string throws FormatException even
            // when no logger is set.
            SendMessage(level, string.Format(format, args));
        }

        public static void SetLogger(ILogger logger)
        {
            // Replaces any logger already set; passing null turns logging off again.
            _logger = logger;
        }
        #endregion
    }

    internal interface ILogger
    {
        void SendMessage(string message, LogLevel level);
    }

    internal enum LogLevel
    {
        /// <summary>
        /// Essential information about the change process
        /// </summary>
        Information,

        /// <summary>
        /// Something may have gone very wrong, but we can at least continue
        /// </summary>
        Warning,

        /// <summary>
        /// We cannot continue
        /// </summary>
        Error
    }
}
