/*
 * Keeps a separate in-memory text log for each async flow. The Instance getter lazily creates one
 * writer per AsyncLocal slot. Callers write through LogWriter and read the accumulated text with
 * GetLog. Dispose closes the writer and clears the slot only if the slot still holds this
 * instance.
 */
using System;
using System.IO;
using System.Threading;

namespace EldeTia.Core.Logging
{
    public class InMemoryWriter : IDisposable
    {
        public StringWriter LogWriter { get; }

        private static readonly AsyncLocal<InMemoryWriter> LocalInstance = new AsyncLocal<InMemoryWriter>();

        /// <summary>
        /// The constructor is private, so instances come only from the Instance getter.
        /// </summary>
        private InMemoryWriter()
        {
            LogWriter = new StringWriter();
        }

        public static InMemoryWriter Instance
        {
            get
            {                
                if (InMemoryWriter.LocalInstance.Value == null)
                {
                    // An AsyncLocal value set here flows into child async work but not back to the
                    // caller's flow, so a parent that never touched Instance will later get its
                    // own writer.
                    InMemoryWriter.LocalInstance.Value = new InMemoryWriter();
                }

                return InMemoryWriter.LocalInstance.Value;
            }            
        }

        public string GetLog()
        {
            return LogWriter.ToString();
        }

        /// <summary>
        /// After Dispose the instance is removed from the current flow's slot.
        /// </summary>
        public void Dispose()
        {
            LogWriter.Close();
            // This check stops a stale instance from wiping out a newer writer stored in the same
            // slot.
            if (ReferenceEquals(InMemoryWriter.LocalInstance.Value, this))
            {
                InMemoryWriter.LocalInstance.Value = null;
            }
        }
    }
}
