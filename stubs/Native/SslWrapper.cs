// Stand-in for the product's native TLS shim library (not available here). A managed class with
// only the members the code calls: TLS itself is done by .NET's SslStream (see Shared.Ssl.SslSocket),
// so this reports that, keeps the log callback and records the multi-user switch.
namespace Shared.Ssl
{
    public static class SslWrapper
    {
        public delegate void LogCallback(string text);

        public enum ShimLogLevel
        {
            Level0,
            Level1,
            Level2,
            Level3
        }

        public enum ShimMumResult
        {
            OK,
            Failed
        }

        private static LogCallback? _logCallback;
        private static ShimLogLevel _logLevel;

        public static bool MultiUserEnabled { get; private set; }

        public static string shim_get_ssl_version() => "managed SslStream (.NET " + Environment.Version + ")";

        public static void shim_set_log_callback(LogCallback callback, ShimLogLevel level)
        {
            _logCallback = callback;
            _logLevel = level;
            _logCallback?.Invoke($"log callback set at {_logLevel}");
        }

        public static ShimMumResult shim_mum_enable()
        {
            MultiUserEnabled = true;
            return ShimMumResult.OK;
        }
    }
}
