/*
 * Maps each warning window close reason to the fixed lowercase string written to the log when the
 * window closes programmatically.
 */
namespace AlwaysAwake.App.Presentation
{
    /// <summary>
    /// Log-reason extensions for warning window close reasons.
    /// </summary>
    internal static class WarningWindowCloseReasonExtensions
    {
        /// <summary>
        /// Converts warning close reason to log-reason string.
        /// </summary>
        public static string ToLogReason(this WarningWindowCloseReason reason)
        {
            // Listed values get fixed strings, such as application_exit with its underscore; any
            // other value falls back to its enum name in lowercase without separators.
            return reason switch
            {
                WarningWindowCloseReason.Cancelled => "cancelled",
                WarningWindowCloseReason.Dismissed => "dismissed",
                WarningWindowCloseReason.Superseded => "superseded",
                WarningWindowCloseReason.Triggered => "triggered",
                WarningWindowCloseReason.Missed => "missed",
                WarningWindowCloseReason.Error => "error",
                WarningWindowCloseReason.ApplicationExit => "application_exit",
                _ => reason.ToString().ToLowerInvariant()
            };
        }
    }
}
