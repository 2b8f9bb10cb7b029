using EldeTia.Database.DataScripter;
using EldeTia.Data.Model;
using EldeTia.Foundation.Database;

namespace EldeTia.Database.Model
{
    /// <summary>
    /// A PostReversalItem exists for each script that's added to the post-reversal step
    /// </summary>
    public class PostReversalItem
    {
        // Component
        public Component Component { get; set; }

        // path of script file
        public string FilePath { get; set; }

        // Script Metadata from Script Header
        public ScriptMetadata ScriptMetadata { get; set; }

        // an IScript item that has the contents of the script file
        public IScript Script { get; set; }

        // sequence number
        public int Sequence { get; set; }
    }
}
