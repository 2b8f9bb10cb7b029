/*
 * A text editor surface with selection and replacement, where edits between BeginChange and
 * EndChange form one group.
 */
namespace EldeTia.UI.Interfaces
{
    public interface IEditor
    {
        string Text { get; }

        int SelectionStart { get; }

        int SelectionLength { get; }

        void Select(int start, int length);

        void Replace(int start, int length, string replaceWith);

        void BeginChange();

        void EndChange();
    }
}
