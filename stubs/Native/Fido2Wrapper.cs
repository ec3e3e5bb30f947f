// Stand-in for the product's native FIDO2 shim, which cannot be had here. It holds only the
// members the library calls. The software authenticator that answers FIDO2 requests comes with
// the sign-in issue.
namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public delegate void LogCallback(string text);

    public enum Fido2ShimLogLevel
    {
        Level2
    }

    private static LogCallback _logCallback;
    private static Fido2ShimLogLevel _logLevel;

    /// <summary>
    /// Registers the callback that receives the shim's log lines at the given level.
    /// </summary>
    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level)
    {
        _logCallback = callback;
        _logLevel = level;
    }
}
