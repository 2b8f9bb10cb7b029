/*
 * Builds, in code rather than markup, the control tree for one dependency card, whose bindings all
 * resolve against the item set as its data context. BuildDependencyCard stacks a header, a details
 * grid and two list sections inside a rounded border, and each helper returns a detached control
 * that the card adds in that order. Brushes are looked up by resource key through dynamic
 * resources, so a theme change reaches controls built earlier. The service provider is not used by
 * the card itself; it is only passed on to the builders that make the nested item templates.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views
{
    public partial class CloneDependenciesSubView : UserControl
    {
        private partial class CardBuilders
        {
            /// <summary>
            /// Comma-separated family names form a fallback list, tried left to right until an
            /// installed font is found.
            /// </summary>
            private const string MonospaceFonts = "Cascadia Mono,Consolas,monospace";

            /// <summary>
            /// Returns the card as object. Every call makes a fresh tree, so no control is shared
            /// between cards.
            /// </summary>
            public static object BuildDependencyCard(IServiceProvider serviceProvider)
            {
                var card = new Border
                {
                    CornerRadius = new CornerRadius(6, 6, 6, 6),
                    Padding = new Thickness(14, 12, 14, 12),
                    Margin = new Thickness(0, 0, 0, 4)
                };
                // The brush is bound rather than assigned so that it follows later changes to the
                // ClonePanelBackground resource.
                BindResource(card, Border.BackgroundProperty, "ClonePanelBackground");

                var content = new StackPanel { Spacing = 6 };
                card.Child = content;

                // Adding order is display order: header, details, variables, then editable fields.
                content.Children.Add(BuildHeader());
                content.Children.Add(BuildDetails(serviceProvider));
                // The three strings are the visibility flag path, the caption and the collection
                // path. The template lambda ignores its item and scope arguments and builds a new
                // control for each item.
                content.Children.Add(BuildItemsSection(
                    "HasVariables",
                    "Variables",
                    "Variables",
                    new FuncDataTemplate<EditableVariable>((_, _) => (Control)BuildVariableCard(serviceProvider))));
                content.Children.Add(BuildItemsSection(
                    "HasEditableFields",
                    "Editable fields",
                    "EditableFields",
                    new FuncDataTemplate<EditableField>((_, _) => (Control)Build_4(serviceProvider))));

                return card;
            }

            private static Control BuildHeader()
            {
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

                var includeCheckBox = new CheckBox();
                Grid.SetColumn(includeCheckBox, 0);
                // Two-way, so ticking the box writes IsSelected back to the item. The same flag
                // also shows or hides the details grid.
                includeCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected", BindingMode.TwoWay));
                // When IsCloneable is false the box is disabled, and its tooltip shows
                // NotCloneableReason.
                includeCheckBox.Bind(InputElement.IsEnabledProperty, new Binding("IsCloneable"));
                includeCheckBox.VerticalAlignment = VerticalAlignment.Center;
                includeCheckBox.Margin = new Thickness(0, 0, 10, 0);
                includeCheckBox.Bind(ToolTip.TipProperty, new Binding("NotCloneableReason"));
                header.Children.Add(includeCheckBox);

                var titleColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(titleColumn, 1);
                header.Children.Add(titleColumn);

                var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                titleColumn.Children.Add(titleRow);

                var title = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
                BindResource(title, TextBlock.ForegroundProperty, "ClonePrimaryText");
                var typeRun = new Run();
                typeRun.Bind(Run.TextProperty, new Binding("ObjectType"));
                // Each Add appends an inline, giving type, space, " / ", space, name. For
                // ObjectType "Table" and Name "Orders" the text reads "Table  /  Orders", with two
                // spaces on each side of the slash.
                title.Inlines!.Add(typeRun);
                title.Inlines.Add(" ");
                title.Inlines.Add(new Run { Text = " / " });
                title.Inlines.Add(" ");
                var nameRun = new Run();
                nameRun.Bind(Run.TextProperty, new Binding("Name"));
                title.Inlines.Add(nameRun);
                titleRow.Children.Add(title);

                var notCloneableChip = new Border
                {
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    CornerRadius = new CornerRadius(3, 3, 3, 3),
                    Padding = new Thickness(6, 1, 6, 1),
                    VerticalAlignment = VerticalAlignment.Center
                };
                BindResource(notCloneableChip, Border.BackgroundProperty, "CloneCardChipUnchangedBackground");
                BindResource(notCloneableChip, Border.BorderBrushProperty, "CloneCardChipUnchangedBorder");
                // The leading "!" negates the bound value, so the chip appears exactly when the
                // checkbox is disabled.
                notCloneableChip.Bind(Visual.IsVisibleProperty, new Binding("!IsCloneable"));
                notCloneableChip.Bind(ToolTip.TipProperty, new Binding("NotCloneableReason"));
                var chipText = new TextBlock
                {
                    Text = "Not cloneable",
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold
                };
                BindResource(chipText, TextBlock.ForegroundProperty, "CloneCardChipUnchangedForeground");
                notCloneableChip.Child = chipText;
                titleRow.Children.Add(notCloneableChip);

                // Sits under the title row in the same column, in the monospace font.
                var identifier = new TextBlock { FontSize = 11, FontFamily = new FontFamily(MonospaceFonts) };
                identifier.Bind(TextBlock.TextProperty, new Binding("Identifier"));
                BindResource(identifier, TextBlock.ForegroundProperty, "CloneCardLabelForeground");
                titleColumn.Children.Add(identifier);

                return header;
            }

            private static Control BuildDetails(IServiceProvider serviceProvider)
            {
                // The first column is fixed at 160 so labels line up across cards. The left margin
                // of 32 indents the details under the header.
                var details = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("160,*"),
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                    RowSpacing = 6,
                    Margin = new Thickness(32, 4, 0, 0)
                };
                // The whole details grid stays hidden until the item is selected through the
                // header checkbox.
                details.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

                // Row 0 shows the label and the pattern only when HasNamePattern is true.
                var patternLabel = CreateLabel("Name pattern", 0, "CloneMutedText");
                patternLabel.Bind(Visual.IsVisibleProperty, new Binding("HasNamePattern"));
                details.Children.Add(patternLabel);

                var patternValue = CreateValue("NamePattern", 0, "CloneCardKeyForeground");
                patternValue.FontFamily = new FontFamily(MonospaceFonts);
                patternValue.Bind(Visual.IsVisibleProperty, new Binding("HasNamePattern"));
                details.Children.Add(patternValue);

                // Row 1 has no visibility binding, so it shows whenever the details do.
                details.Children.Add(CreateLabel("New category", 1, "CloneBodyText"));

                var categoryValue = CreateValue("NewCategory", 1, "ClonePrimaryText");
                categoryValue.FontWeight = FontWeight.SemiBold;
                categoryValue.VerticalAlignment = VerticalAlignment.Center;
                details.Children.Add(categoryValue);

                // Row 2 holds both the name label and box and the tokens panel. ShowNewName and
                // HasNameTokens decide which of them is shown.
                var newNameLabel = CreateLabel("New name", 2, "CloneBodyText");
                newNameLabel.Bind(Visual.IsVisibleProperty, new Binding("ShowNewName"));
                details.Children.Add(newNameLabel);

                var newNameBox = new TextBox();
                Grid.SetRow(newNameBox, 2);
                Grid.SetColumn(newNameBox, 1);
                newNameBox.Bind(TextBox.TextProperty, new Binding("NewName", BindingMode.TwoWay));
                // Two separate flags apply here. IsNameEditable disables the box outright, while
                // HasNamePattern only makes it read-only, so the text can still be selected.
                newNameBox.Bind(InputElement.IsEnabledProperty, new Binding("IsNameEditable"));
                newNameBox.Bind(TextBox.IsReadOnlyProperty, new Binding("HasNamePattern"));
                newNameBox.Bind(Visual.IsVisibleProperty, new Binding("ShowNewName"));
                details.Children.Add(newNameBox);

                // Spans both columns so the token editors get the full card width instead of the
                // 160-wide label column.
                var tokensPanel = new StackPanel { Spacing = 6 };
                Grid.SetRow(tokensPanel, 2);
                Grid.SetColumn(tokensPanel, 0);
                Grid.SetColumnSpan(tokensPanel, 2);
                tokensPanel.Bind(Visual.IsVisibleProperty, new Binding("HasNameTokens"));
                var tokensHint = new TextBlock
                {
                    Text = "Edit each part - each maps to a separate database column.",
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                };
                BindResource(tokensHint, TextBlock.ForegroundProperty, "CloneMutedText");
                tokensPanel.Children.Add(tokensHint);
                var tokensList = new ItemsControl
                {
                    ItemTemplate = new FuncDataTemplate<NameTokenViewModel>((_, _) => (Control)Build_2(serviceProvider))
                };
                tokensList.Bind(ItemsControl.ItemsSourceProperty, new Binding("NameTokens"));
                tokensPanel.Children.Add(tokensList);
                details.Children.Add(tokensPanel);

                var resultLabel = CreateLabel("Resulting name", 3, "CloneMutedText");
                resultLabel.Bind(Visual.IsVisibleProperty, new Binding("HasNameTokens"));
                details.Children.Add(resultLabel);

                // Shows the same NewName that the row 2 box edits, but as read-only monospace
                // text, and only when tokens are shown.
                var resultValue = CreateValue("NewName", 3, "ClonePrimaryText");
                resultValue.FontFamily = new FontFamily(MonospaceFonts);
                resultValue.VerticalAlignment = VerticalAlignment.Center;
                resultValue.Bind(Visual.IsVisibleProperty, new Binding("HasNameTokens"));
                details.Children.Add(resultValue);

                // Row 4 is always visible together with the details grid.
                details.Children.Add(CreateLabel("New file", 4, "CloneMutedText"));

                var fileValue = CreateValue("NewFilePath", 4, "CloneCardKeyForeground");
                fileValue.FontFamily = new FontFamily(MonospaceFonts);
                details.Children.Add(fileValue);

                return details;
            }

            /// <summary>
            /// Builds a captioned list that is indented like the details grid. It is shown only
            /// when the flag at visibilityPath is true, and it lists the collection at itemsPath
            /// using itemTemplate.
            /// </summary>
            private static Control BuildItemsSection(string visibilityPath, string caption, string itemsPath, IDataTemplate itemTemplate)
            {
                var section = new StackPanel
                {
                    Margin = new Thickness(32, 4, 0, 0),
                    Spacing = 4
                };
                section.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

                var header = new TextBlock
                {
                    Text = caption,
                    FontSize = 13,
                    Margin = new Thickness(0, 4, 0, 2)
                };
                BindResource(header, TextBlock.ForegroundProperty, "CloneMutedText");
                section.Children.Add(header);

                // The template comes from the caller, so one helper serves both the variables list
                // and the editable-fields list.
                var list = new ItemsControl { ItemTemplate = itemTemplate };
                list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
                section.Children.Add(list);

                return section;
            }

            /// <summary>
            /// Places a fixed caption in column 0 of the given row. Visibility is left for the
            /// caller to bind.
            /// </summary>
            private static TextBlock CreateLabel(string text, int row, string foregroundKey)
            {
                var label = new TextBlock
                {
                    Text = text,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(label, row);
                Grid.SetColumn(label, 0);
                BindResource(label, TextBlock.ForegroundProperty, foregroundKey);
                return label;
            }

            /// <summary>
            /// Places a text in column 1 of the given row, bound to path. A TextBlock's Text binds
            /// one-way by default, so the value is display-only.
            /// </summary>
            private static TextBlock CreateValue(string path, int row, string foregroundKey)
            {
                var value = new TextBlock();
                Grid.SetRow(value, row);
                Grid.SetColumn(value, 1);
                value.Bind(TextBlock.TextProperty, new Binding(path));
                BindResource(value, TextBlock.ForegroundProperty, foregroundKey);
                return value;
            }

            /// <summary>
            /// Binding a DynamicResourceExtension resolves the key from the target's place in the
            /// tree and updates the property when that resource changes. This is why a control can
            /// be bound before it is attached.
            /// </summary>
            private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
            {
                target.Bind(property, new DynamicResourceExtension(resourceKey));
            }
        }
    }
}
