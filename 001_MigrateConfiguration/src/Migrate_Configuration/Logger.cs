using Serilog;

namespace uOPCSuite.Common
{
    public static class Logger
    {
        private static ILogger logger;

        public static void Init(ILogger log)
        {
            logger = log;
        }

        public static void LogInfo(string message)
        {
            // Messages logged before Init, or after Init with null, are dropped.
            logger?.Information(message);
        }

        public static void LogError(string message)
        {
            logger?.Error(message);
        }
    }
}
