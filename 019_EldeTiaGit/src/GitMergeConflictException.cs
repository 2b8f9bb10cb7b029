/*
 * An EldeTiaException subtype that carries only a message.
 */
using EldeTia.Common.Exceptions;

namespace EldeTia.Git
{
    public class GitMergeConflictException : EldeTiaException
    {
        public GitMergeConflictException(string message) : base(message)
        {
        }
    }
}
