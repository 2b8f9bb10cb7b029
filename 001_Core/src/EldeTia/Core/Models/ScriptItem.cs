/*
 * Describes one script, with its text, a display context and a file path, and collects error
 * messages reported against it.
 */
using EldeTia.Core.Models.Interfaces;
using System.Collections.Generic;

namespace EldeTia.Core.Models
{
    public class ScriptItem : IScriptItem
    {
        public string Script { get; set; }
        public string Context { get; set; }
        public string FilePath { get; set; }

        /// <summary>
        /// The list is created with the object, so Errors is never null and returns this same live
        /// list.
        /// </summary>
        private List<string> _errors = new List<string>();
        public List<string> Errors { get { return _errors; } }

        public void OnError(string message)
        {
            _errors.Add(message);
        }
    }
}
