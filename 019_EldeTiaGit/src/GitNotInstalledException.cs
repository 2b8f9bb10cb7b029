/*
 * An EldeTiaException subtype for a git executable that cannot be found, with a factory that words
 * the install advice for the running operating system.
 */
using System.Runtime.Versioning;
using EldeTia.Common.Exceptions;

namespace EldeTia.Git
{
    /// <summary>
    /// Raised when a git command cannot start because the git executable is missing.
    /// </summary>
    public sealed class GitNotInstalledException : EldeTiaException
    {
        public GitNotInstalledException(string message) : base(message)
        {
        }

        /// <summary>
        /// Windows is checked first, then macOS; every other system, including Linux, gets the
        /// package-manager advice.
        /// </summary>
        public static GitNotInstalledException ForCurrentPlatform()
        {
            if (OperatingSystem.IsWindows())
            {
                return new GitNotInstalledException("Git executable not found. Install Git for Windows or reinstall EldeTia to restore the bundled Git.");
            }

            if (OperatingSystem.IsMacOS())
            {
                return new GitNotInstalledException("Git not found on PATH. Install via Homebrew ('brew install git') or Xcode Command Line Tools ('xcode-select --install').");
            }

            return new GitNotInstalledException("Git not found on PATH. Install via your package manager (e.g. 'sudo apt install git' or 'sudo dnf install git').");
        }
    }
}
