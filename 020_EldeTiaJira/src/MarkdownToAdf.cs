/*
 * Converts Markdown text into an Atlassian Document Format JSON tree. Markdig parses the text with
 * its advanced extensions, and a recursive walk then maps each block to an anonymous object shaped
 * like an ADF node. Inline runs are flattened into text nodes, each carrying the marks inherited
 * from the emphasis and links that enclose it. The finished object tree is serialized to UTF-8
 * JSON, parsed again, and its root is cloned for the caller. Blocks with no mapping, and inline
 * kinds the switch does not handle, produce nothing.
 */
using System.Text.Json;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace EldeTia.Jira;

/// <summary>
/// Converts Markdown text to Jira Atlassian Document Format (ADF).
/// </summary>
public static class MarkdownToAdf
{
    /// <summary>
    /// The pipeline is built once and reused by every call. Extension constructs that ConvertBlock
    /// has no case for go through ConvertFallbackBlock.
    /// </summary>
    private static readonly MarkdownPipeline _pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    /// <summary>
    /// Converts a Markdown string to an ADF document as a <see cref="JsonElement"/>.
    /// </summary>
    /// <param name="markdown">The Markdown text to convert.</param>
    /// <returns>An ADF document JSON element with <c>type: "doc"</c>.</returns>
    public static JsonElement Convert(string markdown)
    {
        // Null, empty or whitespace-only input never reaches the parser and still yields a valid
        // doc with an empty content array.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            var emptyDoc = new
            {
                type = "doc",
                version = 1,
                content = Array.Empty<object>(),
            };
            var emptyJson = JsonSerializer.SerializeToUtf8Bytes(emptyDoc);
            using var emptyJsonDoc = JsonDocument.Parse(emptyJson);
            // The clone is required because the using declaration disposes the JsonDocument, after
            // which its RootElement can no longer be read.
            return emptyJsonDoc.RootElement.Clone();
        }

        // Unescape backslash sequences that arrive from JSON-encoded payloads
        // (e.g. the two-character sequence backslash + 'n' that represents a
        // newline inside a JSON string value). Text that already has real line
        // breaks was decoded, so its code and paths keep their backslashes.
        if (!markdown.Contains('\n'))
        {
            // In single-line input, the literal pair backslash and t also becomes a real tab. Any
            // backslash-n inside such text, even one in a path, turns into a line break.
            markdown = markdown.Replace("\\n", "\n").Replace("\\t", "\t");
        }

        var document = Markdig.Markdown.Parse(markdown, _pipeline);
        // The parsed document is itself a container of top-level blocks, so it is passed straight
        // to ConvertBlocks.
        var content = ConvertBlocks(document);

        var doc = new
        {
            type = "doc",
            version = 1,
            content,
        };

        var json = JsonSerializer.SerializeToUtf8Bytes(doc);
        using var jsonDoc = JsonDocument.Parse(json);
        return jsonDoc.RootElement.Clone();
    }

    /// <summary>
    /// Converts children in source order and drops null results, so the content arrays of the doc
    /// and blockquotes hold only emitted nodes.
    /// </summary>
    private static object[] ConvertBlocks(IEnumerable<Block> blocks)
    {
        var result = new List<object>();
        foreach (var block in blocks)
        {
            var node = ConvertBlock(block);
            if (node is not null)
            {
                result.Add(node);
            }
        }

        return result.ToArray();
    }

    private static object? ConvertBlock(Block block)
    {
        // FencedCodeBlock derives from CodeBlock, so its case must come first or fenced blocks
        // would lose their language. The ListItemBlock case covers items reached outside
        // ConvertList.
        return block switch
        {
            HeadingBlock heading => ConvertHeading(heading),
            ParagraphBlock paragraph => ConvertParagraph(paragraph),
            ListBlock list => ConvertList(list),
            ListItemBlock listItem => ConvertListItem(listItem),
            FencedCodeBlock fencedCode => ConvertFencedCode(fencedCode),
            CodeBlock code => ConvertCodeBlock(code),
            ThematicBreakBlock => new { type = "rule" },
            QuoteBlock quote => ConvertBlockQuote(quote),
            _ => ConvertFallbackBlock(block),
        };
    }

    private static object ConvertHeading(HeadingBlock heading)
    {
        // A heading with no inline content still gets an empty content array.
        var content = heading.Inline is not null
            ? ConvertInlines(heading.Inline)
            : Array.Empty<object>();

        // Keeps attrs.level within 1 to 6 whatever level the parser reports.
        var level = Math.Clamp(heading.Level, 1, 6);

        return new
        {
            type = "heading",
            attrs = new { level },
            content,
        };
    }

    private static object ConvertParagraph(ParagraphBlock paragraph)
    {
        var content = paragraph.Inline is not null
            ? ConvertInlines(paragraph.Inline)
            : Array.Empty<object>();

        return new
        {
            type = "paragraph",
            content,
        };
    }

    private static object ConvertList(ListBlock list)
    {
        var items = new List<object>();
        foreach (var child in list)
        {
            // Children that are not list items are skipped. Items that convert to null are left
            // out, so a list can end up with an empty content array.
            if (child is ListItemBlock listItem)
            {
                var converted = ConvertListItem(listItem);
                if (converted is not null)
                {
                    items.Add(converted);
                }
            }
        }

        var listType = list.IsOrdered ? "orderedList" : "bulletList";
        return new
        {
            type = listType,
            content = items.ToArray(),
        };
    }

    private static object? ConvertListItem(ListItemBlock listItem)
    {
        var blockContent = new List<object>();
        foreach (var child in listItem)
        {
            // Each item child goes back through ConvertBlock, so nested lists, paragraphs and code
            // blocks appear inside the listItem.
            var converted = ConvertBlock(child);
            if (converted is not null)
            {
                blockContent.Add(converted);
            }
        }

        // An item with nothing convertible returns null, and callers then drop it instead of
        // emitting an empty listItem.
        if (blockContent.Count == 0)
        {
            return null;
        }

        return new
        {
            type = "listItem",
            content = blockContent.ToArray(),
        };
    }

    private static object ConvertFencedCode(FencedCodeBlock fencedCode)
    {
        var text = ExtractCodeBlockText(fencedCode);
        // Info is the text after the opening fence, so an opening fence of backticks followed by
        // csharp gives language "csharp". A blank info string leaves attrs out entirely instead of
        // writing a null language.
        var language = string.IsNullOrWhiteSpace(fencedCode.Info) ? null : fencedCode.Info;

        if (language is not null)
        {
            return new
            {
                type = "codeBlock",
                attrs = new { language },
                content = new object[] { new { type = "text", text } },
            };
        }

        return new
        {
            type = "codeBlock",
            content = new object[] { new { type = "text", text } },
        };
    }

    private static object ConvertCodeBlock(CodeBlock code)
    {
        // Indented code blocks have no info string, so they never get a language attribute.
        var text = ExtractCodeBlockText(code);

        return new
        {
            type = "codeBlock",
            content = new object[] { new { type = "text", text } },
        };
    }

    private static object ConvertBlockQuote(QuoteBlock quote)
    {
        var content = ConvertBlocks(quote);

        return new
        {
            type = "blockquote",
            content,
        };
    }

    private static object? ConvertFallbackBlock(Block block)
    {
        // Fallback: convert unknown blocks as paragraphs, or skip
        if (block is LeafBlock leaf && leaf.Inline is not null)
        {
            var content = ConvertInlines(leaf.Inline);
            if (content.Length > 0)
            {
                return new
                {
                    type = "paragraph",
                    content,
                };
            }
        }

        return null;
    }

    private static object[] ConvertInlines(ContainerInline container)
    {
        var result = new List<object>();
        // The walk starts with no marks and appends every produced node to one flat list, which
        // becomes the block's content.
        CollectInlines(container, [], result);
        return result.ToArray();
    }

    /// <summary>
    /// marks holds the marks of all enclosing containers. For example, in **bold _x_**, the text x
    /// is emitted with marks [strong, em].
    /// </summary>
    private static void CollectInlines(Inline inline, List<object> marks, List<object> result)
    {
        switch (inline)
        {
            case ContainerInline containerInline:
                // Build the marks for this level before recursing into the children.
                var currentMarks = marks;

                switch (containerInline)
                {
                    case EmphasisInline emphasis:
                        // The list is copied because the parent's list is shared with its
                        // siblings, and adding to it directly would leak this mark onto text
                        // outside the emphasis.
                        currentMarks = new List<object>(marks);
                        switch (emphasis.DelimiterChar)
                        {
                            // Two or more tildes give strike and a single tilde gives subscript. ^
                            // gives superscript and + gives underline.
                            case '~' when emphasis.DelimiterCount >= 2:
                                currentMarks.Add(new { type = "strike" });
                                break;
                            case '~':
                                currentMarks.Add(new { type = "subsup", attrs = new { type = "sub" } });
                                break;
                            case '^':
                                currentMarks.Add(new { type = "subsup", attrs = new { type = "sup" } });
                                break;
                            case '+':
                                currentMarks.Add(new { type = "underline" });
                                break;
                            case '=':
                                // Highlighted text has no colour-free ADF mark, so only the text is kept.
                                break;
                            default:
                                // Covers * and _ delimiters: a count of 2 or more gives strong and
                                // a count of 1 gives em.
                                var markType = emphasis.DelimiterCount >= 2 ? "strong" : "em";
                                currentMarks.Add(new { type = markType });
                                break;
                        }
                        break;

                    case LinkInline link when !link.IsImage:
                        currentMarks = new List<object>(marks);
                        // A link with a null Url gets an empty href.
                        currentMarks.Add(new { type = "link", attrs = new { href = link.Url ?? string.Empty } });
                        break;

                    case LinkInline image when image.IsImage:
                        // No inline image node is produced — recurse into the
                        // image description (alt text) so it still renders.
                        {
                            foreach (var child in image)
                            {
                                // The alt text gets the parent's marks, so it shows as plain text
                                // unless it sits inside emphasis or a link. The image URL itself
                                // is not kept.
                                CollectInlines(child, marks, result);
                            }

                            break;
                        }
                    default:
                        // Unknown ContainerInline — recurse with current marks
                        break;
                }

                // Recurse into children unless LinkInline-with-image already handled above.
                if (containerInline is not LinkInline { IsImage: true })
                {
                    foreach (var child in containerInline)
                    {
                        CollectInlines(child, currentMarks, result);
                    }
                }

                break;

            case LiteralInline literal:
                // Content is a slice of the source text. Empty literals are skipped so that no
                // empty text node is produced.
                var text = literal.Content.ToString();
                if (!string.IsNullOrEmpty(text))
                {
                    result.Add(CreateTextNode(text, marks));
                }

                break;

            case CodeInline code:
                // The code mark is added on top of the inherited marks, so `x` inside bold gets
                // [strong, code].
                var codeMarks = new List<object>(marks) { new { type = "code" } };
                result.Add(CreateTextNode(code.Content, codeMarks));
                break;

            case LineBreakInline:
                // IsHard is not checked, so soft line breaks become hardBreak too. A single
                // newline inside a paragraph therefore shows as a break.
                result.Add(new { type = "hardBreak" });
                break;

            case HtmlInline html:
                // A raw HTML tag such as <br> is kept as literal text instead of being
                // interpreted.
                if (!string.IsNullOrEmpty(html.Tag))
                {
                    result.Add(CreateTextNode(html.Tag, marks));
                }

                break;
        }
    }

    private static object CreateTextNode(string text, List<object> marks)
    {
        // The marks property is left out when there are none, because an anonymous type cannot
        // leave out a property conditionally.
        if (marks.Count > 0)
        {
            return new
            {
                type = "text",
                text,
                marks = marks.ToArray(),
            };
        }

        return new
        {
            type = "text",
            text,
        };
    }

    private static string ExtractCodeBlockText(CodeBlock codeBlock)
    {
        var lines = codeBlock.Lines;
        var sb = new System.Text.StringBuilder();
        // The loop is bounded by Count rather than by the length of the backing Lines array, which
        // can be longer.
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines.Lines[i];
            sb.Append(line.Slice.ToString());
            // Line ends go only between lines, using the platform newline from AppendLine, so the
            // text has no trailing newline.
            if (i < lines.Count - 1)
            {
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }
}
