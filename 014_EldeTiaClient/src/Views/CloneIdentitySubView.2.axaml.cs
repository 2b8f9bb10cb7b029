/*
 * Builds the whole visual tree of the clone wizard's Identity step in code. BuildLayout creates a
 * two-row grid: a fixed header with the guide and mode hints, and a scrollable column of rounded
 * panels for the source identity, name patterns, new identity, template variables and editable
 * fields. Text, visibility and list contents come from string-path bindings resolved against the
 * control's DataContext, so each path must match a property there. Colours come from dynamic
 * resource keys, so they follow resource changes at runtime. Repeated lists use item templates
 * built by BuildNameTokenItem, BuildVariableItem and BuildFieldItem.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class CloneIdentitySubView : UserControl
{
    /// <summary>
    /// Comma-separated family list: the first installed font is used, with generic monospace as the
    /// last fallback. Shared by every file name, pattern and resulting-name value below.
    /// </summary>
    private static readonly FontFamily MonospaceFont = new("Cascadia Mono,Consolas,monospace");

    /// <summary>
    /// Assigns Content, so anything the control held before is replaced. Each call builds a fresh
    /// tree and sets up new bindings.
    /// </summary>
    private void BuildLayout()
    {
        // Row 0 sizes to the header and row 1 takes the remaining height. Only the content in row
        // 1 scrolls, so the guide stays visible while the user scrolls.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(12, 8, 12, 8)
        };
        Content = root;

        var header = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 16),
            Spacing = 6
        };
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        header.Children.Add(new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 4),
            Text = "Identity"
        });

        var guide = new StackPanel { Spacing = 6 };
        var guideBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 2),
            Child = guide
        };
        // Background and border colours are looked up by key, not fixed brushes, so they change
        // with the active resources.
        SetResource(guideBorder, Border.BackgroundProperty, "CloneInfoBackground");
        SetResource(guideBorder, Border.BorderBrushProperty, "CloneInfoBorder");
        header.Children.Add(guideBorder);

        var guideTitle = new TextBlock
        {
            Text = "How the wizard works",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        SetResource(guideTitle, TextBlock.ForegroundProperty, "CloneCardKeyForeground");
        guide.Children.Add(guideTitle);

        // Each step is one wrapping TextBlock built from three runs, with only the title run in
        // semi-bold.
        guide.Children.Add(CreateStep("1. ", "Identity", " - rename the component. When the source name is composite the wizard splits it into per-column inputs labelled with the column name from your template - edit each part individually so you don't accidentally change a column the database treats as a domain-bound type."));
        guide.Children.Add(CreateStep("2. ", "Dependencies", " - tick any referenced components you also want to clone. The parent's lookup hashes are recomputed for cloned dependencies; un-cloned ones keep pointing at the existing target-DB rows."));
        guide.Children.Add(CreateStep("3. ", "Deploy", " - pick a target connection (mandatory unless you tick Files-only). The clone always commits because rolling it back would discard the new components."));

        var warning = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0)
        };
        SetResource(warning, TextBlock.ForegroundProperty, "CloneCardChipUnchangedForeground");
        // The non-null assertion on Inlines tells the compiler it may use the collection directly.
        // The plain string " " added next becomes its own run between the two sentences.
        warning.Inlines!.Add(new Run("Watch out: "));
        warning.Inlines.Add(" ");
        warning.Inlines.Add(new Run("if a column shown in the per-part inputs is a foreign key to a fixed-domain table, changing its value will fail on deploy. Leave those parts as-is and rename only the parts that are free-text identifiers. The Log tab shows the column-level rewrites in detail."));
        guide.Children.Add(warning);

        // These two hints are shown by two different view-model flags, IsNameEditable and
        // IsNameComputed. Which one appears depends entirely on those two values.
        header.Children.Add(CreateHint("Choose a name for the new component. The file name and id are derived using the same formatter the template enforces.", 13, "IsNameEditable"));
        header.Children.Add(CreateHint("This component's name is computed from a dynamic-query pattern. Edit the parts below - each maps to a separate database column. The new name updates automatically.", 13, "IsNameComputed"));

        var content = new StackPanel { Spacing = 14 };
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content
        };
        Grid.SetRow(scroller, 1);
        root.Children.Add(scroller);

        // Source identity
        var sourceGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("160,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 6
        };
        sourceGrid.Children.Add(CreateGridLabel("Source category", 0, "CloneMutedText"));
        // CreateGridValue puts a bound TextBlock in column 1 of the given row. The bold weight is
        // set afterwards on the returned control.
        var sourceCategory = CreateGridValue("SourceCategory", 0, "ClonePrimaryText");
        sourceCategory.FontWeight = FontWeight.SemiBold;
        sourceGrid.Children.Add(sourceCategory);
        sourceGrid.Children.Add(CreateGridLabel("Source name", 1, "CloneMutedText"));
        var sourceName = CreateGridValue("SourceName", 1, "ClonePrimaryText");
        sourceName.FontWeight = FontWeight.SemiBold;
        sourceGrid.Children.Add(sourceName);
        sourceGrid.Children.Add(CreateGridLabel("Source file", 2, "CloneMutedText"));
        var sourceFile = CreateGridValue("SourceFile", 2, "CloneBodyText");
        sourceFile.FontFamily = MonospaceFont;
        sourceGrid.Children.Add(sourceFile);
        content.Children.Add(CreatePanel(sourceGrid));

        // Name patterns
        var patternGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("160,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 6
        };
        patternGrid.Children.Add(CreateGridLabel("Category pattern", 0, "CloneMutedText"));
        var categoryPattern = CreateGridValue("CategoryPattern", 0, "CloneCardKeyForeground");
        categoryPattern.FontFamily = MonospaceFont;
        patternGrid.Children.Add(categoryPattern);
        patternGrid.Children.Add(CreateGridLabel("Name pattern", 1, "CloneMutedText"));
        var namePattern = CreateGridValue("NamePattern", 1, "CloneCardKeyForeground");
        namePattern.FontFamily = MonospaceFont;
        patternGrid.Children.Add(namePattern);
        var patternPanel = CreatePanel(patternGrid);
        // The patterns panel is visible only when the name is computed from a pattern.
        SetBinding(patternPanel, Visual.IsVisibleProperty, "IsNameComputed");
        content.Children.Add(patternPanel);

        // New identity
        var targetGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("160,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 8
        };
        targetGrid.Children.Add(CreateGridLabel("New category", 0, "ClonePrimaryText"));
        var newCategory = CreateGridValue("NewCategory", 0, "ClonePrimaryText");
        newCategory.FontWeight = FontWeight.SemiBold;
        newCategory.VerticalAlignment = VerticalAlignment.Center;
        targetGrid.Children.Add(newCategory);

        // Spans both columns of row 1, the same row used by the "New name" label and text box. The
        // HasNameTokens and ShowNameInput bindings decide which of them is shown there.
        var tokenPanel = new StackPanel { Spacing = 8 };
        Grid.SetRow(tokenPanel, 1);
        Grid.SetColumn(tokenPanel, 0);
        Grid.SetColumnSpan(tokenPanel, 2);
        SetBinding(tokenPanel, Visual.IsVisibleProperty, "HasNameTokens");
        tokenPanel.Children.Add(CreateHint("Edit each part of the name. Each part maps to a separate database column - leave parts you don't want to change as-is.", 12, null));
        var tokenList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NameTokenViewModel>((_, _) => BuildNameTokenItem())
        };
        SetBinding(tokenList, ItemsControl.ItemsSourceProperty, "NameTokens");
        tokenPanel.Children.Add(tokenList);
        targetGrid.Children.Add(tokenPanel);

        var newNameLabel = CreateGridLabel("New name", 1, "ClonePrimaryText");
        SetBinding(newNameLabel, Visual.IsVisibleProperty, "ShowNameInput");
        targetGrid.Children.Add(newNameLabel);

        var newNameBox = new TextBox { Watermark = "Enter a unique name" };
        Grid.SetRow(newNameBox, 1);
        Grid.SetColumn(newNameBox, 1);
        // This is the only explicitly two-way binding in the step, so typing here writes NewName
        // back to the view model. Every other binding uses the property's default mode.
        SetBinding(newNameBox, TextBox.TextProperty, "NewName", BindingMode.TwoWay);
        // Enabled and read-only state come from two separate flags. The box is disabled when
        // IsNameEditable is false and read-only when IsNameComputed is true.
        SetBinding(newNameBox, InputElement.IsEnabledProperty, "IsNameEditable");
        SetBinding(newNameBox, TextBox.IsReadOnlyProperty, "IsNameComputed");
        SetBinding(newNameBox, Visual.IsVisibleProperty, "ShowNameInput");
        targetGrid.Children.Add(newNameBox);

        var resultingNameLabel = CreateGridLabel("Resulting name", 2, "CloneMutedText");
        SetBinding(resultingNameLabel, Visual.IsVisibleProperty, "HasNameTokens");
        targetGrid.Children.Add(resultingNameLabel);
        // Binds the same NewName path as the text box, showing the assembled name when it is built
        // from per-part tokens.
        var resultingName = CreateGridValue("NewName", 2, "ClonePrimaryText");
        resultingName.FontFamily = MonospaceFont;
        resultingName.VerticalAlignment = VerticalAlignment.Center;
        SetBinding(resultingName, Visual.IsVisibleProperty, "HasNameTokens");
        targetGrid.Children.Add(resultingName);

        targetGrid.Children.Add(CreateGridLabel("New file", 3, "CloneMutedText"));
        var newFile = CreateGridValue("NewFileName", 3, "CloneCardKeyForeground");
        newFile.FontFamily = MonospaceFont;
        targetGrid.Children.Add(newFile);
        content.Children.Add(CreatePanel(targetGrid));

        // Template variables
        var variables = new StackPanel { Spacing = 6 };
        variables.Children.Add(CreateSectionTitle("Template variables"));
        variables.Children.Add(CreateHint("These are the ${...} variables produced by the template's dynamic query - not the same as the underlying table's AlternativeKey columns. They drive which source row the clone is built from. Change them only if the clone should source different data.", 12, "IsNameEditable"));
        variables.Children.Add(CreateHint("These are the ${...} variables produced by the template's dynamic query. Variables that contribute to the name pattern are edited via the per-part inputs above; the rest (e.g. ${guid}) drive which source row the clone is built from.", 12, "IsNameComputed"));
        var variableList = new ItemsControl
        {
            Margin = new Thickness(0, 6, 0, 0),
            ItemTemplate = new FuncDataTemplate<EditableVariable>((_, _) => BuildVariableItem())
        };
        // Only the TemplateOnlyOutputs collection is listed here. Its items must be
        // EditableVariable for the template to match them.
        SetBinding(variableList, ItemsControl.ItemsSourceProperty, "TemplateOnlyOutputs");
        variables.Children.Add(variableList);
        var variablesPanel = CreatePanel(variables);
        // The variables panel appears only while IsCategoryEdited is true.
        SetBinding(variablesPanel, Visual.IsVisibleProperty, "IsCategoryEdited");
        content.Children.Add(variablesPanel);

        // Editable fields
        var fields = new StackPanel { Spacing = 6 };
        fields.Children.Add(CreateSectionTitle("Editable fields"));
        // The escaped quotes render literally, for example OnCloneAction="EDIT", in the hint text.
        fields.Children.Add(CreateHint("Columns the template author marked with OnCloneAction=\"EDIT\" or OnCloneAction=\"NEW_GUID\" (without an exposed variable). Each row of every marked column is shown so you can override the value before deploy. NEW_GUID cards start with a freshly-generated GUID; use the refresh button to roll a new one.", 12, null));
        var fieldList = new ItemsControl
        {
            Margin = new Thickness(0, 6, 0, 0),
            ItemTemplate = new FuncDataTemplate<EditableField>((_, _) => BuildFieldItem())
        };
        // Items from EditableInputFields are rendered with BuildFieldItem. The surrounding panel's
        // visibility comes from a separate flag, HasGuidEditors.
        SetBinding(fieldList, ItemsControl.ItemsSourceProperty, "EditableInputFields");
        fields.Children.Add(fieldList);
        var fieldsPanel = CreatePanel(fields);
        SetBinding(fieldsPanel, Visual.IsVisibleProperty, "HasGuidEditors");
        content.Children.Add(fieldsPanel);
    }

    /// <summary>
    /// Concatenates number, title and description runs, so the caller's strings must include their
    /// own spacing, such as "1. " and a leading " - ".
    /// </summary>
    private static TextBlock CreateStep(string number, string title, string description)
    {
        var step = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
        SetResource(step, TextBlock.ForegroundProperty, "CloneBodyText");
        step.Inlines!.Add(new Run(number));
        step.Inlines.Add(new Run(title) { FontWeight = FontWeight.SemiBold });
        step.Inlines.Add(new Run(description));
        return step;
    }

    /// <summary>
    /// A null visibilityPath adds no visibility binding, so the hint stays visible. Any other value
    /// binds IsVisible to that view-model property.
    /// </summary>
    private static TextBlock CreateHint(string text, double fontSize, string? visibilityPath)
    {
        var hint = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            TextWrapping = TextWrapping.Wrap
        };
        SetResource(hint, TextBlock.ForegroundProperty, "CloneMutedText");
        if (visibilityPath != null)
        {
            SetBinding(hint, Visual.IsVisibleProperty, visibilityPath);
        }
        return hint;
    }

    private static TextBlock CreateSectionTitle(string text)
    {
        var title = new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.SemiBold
        };
        SetResource(title, TextBlock.ForegroundProperty, "ClonePrimaryText");
        return title;
    }

    /// <summary>
    /// Fixes the label to column 0 of the given row and centres it vertically against the taller
    /// input controls in column 1.
    /// </summary>
    private static TextBlock CreateGridLabel(string text, int row, string foregroundKey)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        SetResource(label, TextBlock.ForegroundProperty, foregroundKey);
        return label;
    }

    /// <summary>
    /// The path is bound to Text in one-way default mode, and the control is placed in column 1 of
    /// the given row. Callers adjust font or alignment on the returned block.
    /// </summary>
    private static TextBlock CreateGridValue(string path, int row, string foregroundKey)
    {
        var value = new TextBlock();
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        SetBinding(value, TextBlock.TextProperty, path);
        SetResource(value, TextBlock.ForegroundProperty, foregroundKey);
        return value;
    }

    /// <summary>
    /// Wraps a section in a rounded, padded border whose background comes from the
    /// ClonePanelBackground resource.
    /// </summary>
    private static Border CreatePanel(Control child)
    {
        var panel = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 12, 14, 12),
            Child = child
        };
        SetResource(panel, Border.BackgroundProperty, "ClonePanelBackground");
        return panel;
    }

    /// <summary>
    /// Binds through DynamicResourceExtension rather than reading the resource once. The property
    /// keeps tracking the key, and an unresolved key leaves the property unset instead of throwing.
    /// </summary>
    private static void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }

    /// <summary>
    /// The path is resolved against the target's DataContext at runtime. A misspelled name is not
    /// caught at compile time and only causes a binding error when it is evaluated.
    /// </summary>
    private static void SetBinding(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default)
    {
        target.Bind(property, new Binding(path) { Mode = mode });
    }
}
