/*
 * Gives each async flow its own lazily created StringWriter through Instance, backed by
 * AsyncLocal.
 */
using System;
using System.IO;
using System.Threading;

namespace EldeTia.Common.Logging
{
    public class InMemoryWriter : IDisposable
    {
        private static readonly AsyncLocal<InMemoryWriter?> LocalInstance = new AsyncLocal<InMemoryWriter?>();

        public StringWriter LogWriter { get; }

        private InMemoryWriter()
        {
            LogWriter = new StringWriter();
        }

        public static InMemoryWriter? Instance
        {
            get
            {
                if (LocalInstance.Value == null)
                {
                    // The getter always fills the empty slot, so it never returns null.
                    LocalInstance.Value = new InMemoryWriter();
                }
                return LocalInstance.Value;
            }
        }

        public string GetLog()
        {
            return LogWriter.ToString();
        }

        /// <summary>
        /// The slot is cleared only when it still holds this instance. After that, the next
        /// Instance call in the same flow creates a fresh writer.
        /// </summary>
        public void Dispose()
        {
            LogWriter.Close();
            if (ReferenceEquals(LocalInstance.Value, this))
            {
                LocalInstance.Value = null;
            }
        }
    }
}
