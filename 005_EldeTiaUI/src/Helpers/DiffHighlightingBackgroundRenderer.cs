/*
 * Paints a light green background behind each document line starting with '+' and a light pink one
 * behind each line starting with '-', so a unified diff shown in an AvalonEdit editor is tinted
 * line by line. Blank lines and the '--- ' and '+++ ' file header lines get no tint. The text view
 * calls Draw on each redraw, and Draw reads the text from the editor's own document.
 */
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;

namespace EldeTia.UI.Helpers
{
	public class DiffHighlightingBackgroundRenderer : IBackgroundRenderer
	{
		private TextEditor _editor;

		public DiffHighlightingBackgroundRenderer(TextEditor editor)
		{
			_editor = editor;
		}

		public void Draw(TextView textView, DrawingContext drawingContext)
		{
			if (_editor.Document == null)
				return;

			// Makes sure the visual lines are built before VisualLines is read during drawing.
			textView.EnsureVisualLines();

			foreach (var visualLine in textView.VisualLines)
			{
				int lineNumber = visualLine.FirstDocumentLine.LineNumber;
				for (int i = 0; i < visualLine.TextLines.Count; i++)
				{
					// Stops once the line counter passes the document's last line, so
					// GetLineByNumber is never asked for a line that does not exist.
					if (lineNumber > _editor.Document.LineCount)
						break;

					var currentTextLine = visualLine.TextLines[i];
					var documentLine = _editor.Document.GetLineByNumber(lineNumber);
					lineNumber++;

					var brush = (Brush)null;
					var lineText = _editor.Document.GetText(documentLine);

					if (!string.IsNullOrWhiteSpace(lineText) && !lineText.StartsWith("--- ") && !lineText.StartsWith("+++ "))
					{
						if (lineText.StartsWith("+"))
						{
							brush = Brushes.LightGreen;
						}
						else if (lineText.StartsWith("-"))
						{
							brush = Brushes.LightPink;
						}

						if (brush != null)
						{
							foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, documentLine, false))
							{
								drawingContext.DrawRectangle(brush, null, new Rect(rect.Location, new Size(rect.Width, rect.Height)));
							}
						}
					}
				}
			}
		}

		public KnownLayer Layer
		{
			// Drawing on the selection layer keeps the tint beneath the text.
			get { return KnownLayer.Selection; }
		}
	}
}
