/*
 * Holds the reader concurrency limit and one timeout for each git operation category. TimeoutFor
 * picks a timeout by category, reading the settable properties on every call.
 */
namespace EldeTia.Git
{
    /// <summary>
    /// Tunable timeout and concurrency settings applied by the Git execution infrastructure.
    /// </summary>
    public sealed class GitExecutionOptions
    {
        public int MaxConcurrentReaders { get; set; } = 4;
        public TimeSpan LockAcquireTimeout { get; set; } = TimeSpan.FromSeconds(60);
        public TimeSpan QuickReadTimeout { get; set; } = TimeSpan.FromSeconds(30);
        public TimeSpan StandardReadTimeout { get; set; } = TimeSpan.FromMinutes(3);
        public TimeSpan NetworkTimeout { get; set; } = TimeSpan.FromMinutes(10);
        public TimeSpan StandardWriteTimeout { get; set; } = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Any category other than the four named falls back to StandardReadTimeout, so the default
        /// is three minutes unless it has been changed.
        /// </summary>
        public TimeSpan TimeoutFor(GitOperationCategory category) => category switch
        {
            GitOperationCategory.QuickRead => QuickReadTimeout,
            GitOperationCategory.StandardRead => StandardReadTimeout,
            GitOperationCategory.Network => NetworkTimeout,
            GitOperationCategory.StandardWrite => StandardWriteTimeout,
            _ => StandardReadTimeout
        };
    }
}
