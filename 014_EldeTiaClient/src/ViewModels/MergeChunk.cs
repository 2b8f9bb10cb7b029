/*
 * Holds one conflicting region of a merge: its line range, our lines, their lines and the side the
 * user chose. Setting Choice also announces changes to the three derived flags, so bound views
 * refresh them.
 */
using ReactiveUI;

namespace EldeTia.Client.ViewModels
{
    public class MergeChunk : ReactiveObject
    {
        public int Index { get; set; }
        public int StartLine { get; set; }
        public int EndLine { get; set; }
        public List<string> OursLines { get; set; } = new();
        public List<string> TheirsLines { get; set; } = new();

        private MergeChoice _choice = MergeChoice.Unresolved;
        public MergeChoice Choice
        {
            get => _choice;
            set
            {
                // The three extra notifications are raised on every assignment, even when the
                // value is unchanged.
                this.RaiseAndSetIfChanged(ref _choice, value);
                this.RaisePropertyChanged(nameof(IsOurs));
                this.RaisePropertyChanged(nameof(IsTheirs));
                this.RaisePropertyChanged(nameof(IsResolved));
            }
        }

        public bool IsOurs => Choice == MergeChoice.Ours;
        public bool IsTheirs => Choice == MergeChoice.Theirs;
        /// <summary>
        /// Any choice other than Unresolved counts as resolved, including values other than Ours and
        /// Theirs.
        /// </summary>
        public bool IsResolved => Choice != MergeChoice.Unresolved;
    }
}
