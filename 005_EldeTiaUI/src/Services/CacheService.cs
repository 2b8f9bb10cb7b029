/*
 * Loads syntax-highlighting definitions for console, SQL, XML and diff text from XSHD files
 * embedded in the executing assembly, for use by AvalonEdit editors. Each getter parses its
 * resource on first use, stores the result in its own field and returns that same instance on
 * later calls, so each definition is parsed once per service instance. If a resource stream is not
 * found, the getter returns null and its field stays null, so the next call tries the load again.
 * The four getters share no state and can be called in any order.
 */
using System.Reflection;
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using EldeTia.UI.Services.Interfaces;

namespace EldeTia.UI.Services
{
    public class CacheService : ICacheService
    {
        #region Fields
        /// <summary>
        /// Each field stays null until its getter has loaded the matching resource; null is the
        /// signal to load.
        /// </summary>
        private IHighlightingDefinition _sqlHighlightingDefinition;
        private IHighlightingDefinition _xmlHighlightingDefinition;
        private IHighlightingDefinition _diffHighlightingDefinition;
        private IHighlightingDefinition _consoleHighlightingDefinition;
        #endregion

        #region ICacheService Members
        public IHighlightingDefinition GetConsoleHighlightingDefinition()
        {
            if (_consoleHighlightingDefinition == null)
            {
                // GetManifestResourceStream returns null rather than throwing when no resource has
                // this exact name, which the null check below handles.
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("EldeTia.UI.Resources.CONSOLE.xshd"))
                {
                    if (s != null)
                    {
                        using (var reader = new XmlTextReader(s))
                        {
                            // Passing HighlightingManager.Instance lets the loader resolve
                            // references from this definition to other registered definitions. An
                            // exception from a malformed file reaches the caller and leaves the
                            // field null.
                            _consoleHighlightingDefinition = HighlightingLoader.Load(reader, HighlightingManager.Instance);
                        }
                    }
                }
            }
            return _consoleHighlightingDefinition;
        }

        public IHighlightingDefinition GetSqlHighlightingDefinition()
        {
            if (_sqlHighlightingDefinition == null)
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("EldeTia.UI.Resources.SQL.xshd"))
                {
                    if (s != null)
                    {
                        using (var reader = new XmlTextReader(s))
                        {
                            _sqlHighlightingDefinition = HighlightingLoader.Load(reader, HighlightingManager.Instance);
                        }
                    }
                }
            }
            return _sqlHighlightingDefinition;
        }

        public IHighlightingDefinition GetXmlHighlightingDefinition()
        {
            if (_xmlHighlightingDefinition == null)
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("EldeTia.UI.Resources.XML.xshd"))
                {
                    if (s != null)
                    {
                        using (var reader = new XmlTextReader(s))
                        {
                            _xmlHighlightingDefinition = HighlightingLoader.Load(reader, HighlightingManager.Instance);
                        }
                    }
                }
            }
            return _xmlHighlightingDefinition;
        }

        public IHighlightingDefinition GetDiffHighlightingDefinition()
        {
            if (_diffHighlightingDefinition == null)
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("EldeTia.UI.Resources.DIFF.xshd"))
                {
                    if (s != null)
                    {
                        using (var reader = new XmlTextReader(s))
                        {
                            _diffHighlightingDefinition = HighlightingLoader.Load(reader, HighlightingManager.Instance);
                        }
                    }
                }
            }
            return _diffHighlightingDefinition;
        }

        #endregion
    }
}
