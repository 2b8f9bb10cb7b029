/*
 * Plain data holder for one script file: its category, file name, path and a triggered flag.
 */
namespace EldeTia.UI.Models
{
    public class ScriptFileInfo
    {
        public string Category { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public bool IsTriggered { get; set; }
    }
}
