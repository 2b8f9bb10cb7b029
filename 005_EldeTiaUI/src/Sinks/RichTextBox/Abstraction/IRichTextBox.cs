/*
 * The sink's narrow view of a rich text box: it writes XAML paragraph text and checks for or
 * dispatches to its UI thread.
 */
using System;
using System.Windows.Threading;

namespace EldeTia.UI.Sinks.RichTextBox.Abstraction
{
    internal interface IRichTextBox
    {
        void Write(string xamlParagraphText);

        bool CheckAccess();

        DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate method, object arg);
    }
}
