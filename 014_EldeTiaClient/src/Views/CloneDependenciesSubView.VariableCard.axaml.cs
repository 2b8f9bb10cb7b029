/*
 * Builds, in code rather than markup, the card that shows one cloned variable, with its label, a
 * changed or unchanged badge, the original value, an editable new value and up to three action
 * buttons. Every text, command and visibility is bound by path to the card's DataContext, so the
 * item placed there must expose Label, Original, New, HasChanged, IsPrimaryKey, IsLinkable,
 * SharedWithPrevious, IsVisible, ResetCommand and RegenerateCommand. Brushes are dynamic
 * resources, so a theme change restyles cards that already exist. Icons are static resources
 * looked up once through the given service provider. Paired elements are bound to a flag and to
 * its negation, so only one of each pair shows at a time.
 */
using System;

using System.Windows;
using Avalonia;

using Microsoft.Extensions.DependencyInjection;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

using ReactiveUI;

using EldeTia.Common;

namespace EldeTia.Client.Views;

public partial class CloneDependenciesSubView : UserControl {
    private partial class CardBuilders {
        /// <summary>
        /// The return type is object, but the value is always the outer Border. The service
        /// provider is used only for the three icon lookups, so it must be able to resolve the
        /// Undo, Refresh, LinkVariant and LinkVariantOff resources.
        /// </summary>
        public static object BuildVariableCard(IServiceProvider serviceProvider)
        {
            // ClipToBounds makes the 4-unit rounded corners cut off the stacked background, tint
            // and stripe, which would otherwise paint square corners.
            var card = new Border
            {
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 6),
                ClipToBounds = true,
            };
            // When the item's IsVisible is false, the whole card collapses and takes no layout
            // space, including its 6-unit bottom margin.
            card.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

            // A Grid with no row or column definitions puts every child in one cell, painted in
            // the order added: the background, then the tint, then the content.
            var layers = new Grid();
            card.Child = layers;

            var background = new Border();
            background.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CloneCardBackground"));
            layers.Children.Add(background);

            // The tint is laid over the base background only while HasChanged is false, so
            // unchanged cards render with both brushes stacked.
            var unchangedTint = new Border();
            unchangedTint.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CloneCardUnchangedTint"));
            unchangedTint.Bind(Visual.IsVisibleProperty, new Binding("!HasChanged"));
            layers.Children.Add(unchangedTint);

            // Column 0 is a fixed 3 units wide and holds the coloured stripe. The body fills the
            // remaining width.
            var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("3,*") };
            layers.Children.Add(columns);

            // The changed and unchanged stripes share column 0 and are bound to HasChanged and to
            // !HasChanged, so exactly one of them fills the strip.
            var changedStripe = new Rectangle();
            Grid.SetColumn(changedStripe, 0);
            changedStripe.Bind(Shape.FillProperty, new DynamicResourceExtension("CloneCardStripeChanged"));
            changedStripe.Bind(Visual.IsVisibleProperty, new Binding("HasChanged"));
            columns.Children.Add(changedStripe);

            var unchangedStripe = new Rectangle();
            Grid.SetColumn(unchangedStripe, 0);
            unchangedStripe.Bind(Shape.FillProperty, new DynamicResourceExtension("CloneCardStripeUnchanged"));
            unchangedStripe.Bind(Visual.IsVisibleProperty, new Binding("!HasChanged"));
            columns.Children.Add(unchangedStripe);

            // Column 0 is 70 units wide for the Original and New captions, and the star column
            // holds the values. The three Auto columns hold the reset, regenerate and link
            // buttons. A hidden button measures to zero, margin included, so its Auto column
            // collapses and the new-value box widens to fill the space.
            var body = new Grid
            {
                Margin = new Thickness(12, 8, 10, 8),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                RowSpacing = 4,
                ColumnDefinitions = new ColumnDefinitions("70,*,Auto,Auto,Auto"),
            };
            Grid.SetColumn(body, 1);
            columns.Children.Add(body);

            // The header spans all five body columns, so the label can use the full width, with
            // the badge pinned to the right in its Auto column.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, 0);
            Grid.SetColumnSpan(header, 5);
            body.Children.Add(header);

            // Because the label sits in a star column and wraps, a long name breaks onto more
            // lines instead of pushing the badge off the card.
            var label = new TextBlock
            {
                FontFamily = new FontFamily("Cascadia Mono,Consolas,monospace"),
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(label, 0);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("CloneCardKeyForeground"));
            header.Children.Add(label);

            // Both badges sit in header column 1 with opposite visibility bindings, so the Auto
            // column is sized to whichever badge is currently shown.
            var changedChip = new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 1),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(changedChip, 1);
            changedChip.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CloneCardChipChangedBackground"));
            changedChip.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CloneCardChipChangedBorder"));
            changedChip.Bind(Visual.IsVisibleProperty, new Binding("HasChanged"));
            header.Children.Add(changedChip);

            var changedText = new TextBlock
            {
                Text = "changed",
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
            };
            changedText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("CloneCardChipChangedForeground"));
            changedChip.Child = changedText;

            var unchangedChip = new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 1),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(unchangedChip, 1);
            unchangedChip.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CloneCardChipUnchangedBackground"));
            unchangedChip.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CloneCardChipUnchangedBorder"));
            unchangedChip.Bind(Visual.IsVisibleProperty, new Binding("!HasChanged"));
            header.Children.Add(unchangedChip);

            var unchangedText = new TextBlock
            {
                Text = "unchanged",
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
            };
            unchangedText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("CloneCardChipUnchangedForeground"));
            unchangedChip.Child = unchangedText;

            var originalLabel = new TextBlock
            {
                Text = "Original",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(originalLabel, 1);
            Grid.SetColumn(originalLabel, 0);
            originalLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("CloneCardLabelForeground"));
            body.Children.Add(originalLabel);

            // The original value can be selected and copied but not edited. It spans columns 1 to
            // 4 because row 1 has no buttons.
            var originalValue = new SelectableTextBlock
            {
                FontSize = 12,
                FontFamily = new FontFamily("Cascadia Mono,Consolas,monospace"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(originalValue, 1);
            Grid.SetColumn(originalValue, 1);
            Grid.SetColumnSpan(originalValue, 4);
            originalValue.Bind(TextBlock.TextProperty, new Binding("Original"));
            originalValue.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("CloneCardOriginalValueForeground"));
            body.Children.Add(originalValue);

            var newLabel = new TextBlock
            {
                Text = "New",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(newLabel, 2);
            Grid.SetColumn(newLabel, 0);
            newLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("CloneCardNewLabelForeground"));
            body.Children.Add(newLabel);

            // The TwoWay binding writes what the user types back to the item's New property.
            var newValue = new TextBox { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(newValue, 2);
            Grid.SetColumn(newValue, 1);
            newValue.Bind(TextBox.TextProperty, new Binding("New") { Mode = BindingMode.TwoWay });
            body.Children.Add(newValue);

            var resetButton = new Button
            {
                Margin = new Thickness(6, 0, 0, 0),
                Width = 32,
                Height = 30,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(resetButton, 2);
            Grid.SetColumn(resetButton, 2);
            // The reset button is shown only while HasChanged is true, and clicking it runs the
            // item's ResetCommand.
            resetButton.Bind(Button.CommandProperty, new Binding("ResetCommand"));
            resetButton.Bind(Visual.IsVisibleProperty, new Binding("HasChanged"));
            ToolTip.SetTip(resetButton, "Revert to the original value.");
            body.Children.Add(resetButton);

            var resetIcon = new PathIcon { Width = 16, Height = 16 };
            // The icon geometry is resolved once, when the card is built. Unlike the dynamic
            // brushes, it will not follow a later change to the Undo resource.
            resetIcon.SetValue(PathIcon.DataProperty, new StaticResourceExtension("Undo").ProvideValue(serviceProvider));
            resetButton.Content = resetIcon;

            var regenerateButton = new Button
            {
                Margin = new Thickness(6, 0, 0, 0),
                Width = 32,
                Height = 30,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(regenerateButton, 2);
            Grid.SetColumn(regenerateButton, 3);
            regenerateButton.Bind(Button.CommandProperty, new Binding("RegenerateCommand"));
            // The regenerate button appears only for items whose IsPrimaryKey is true. Items
            // without that flag get no regenerate control and no column width for it.
            regenerateButton.Bind(Visual.IsVisibleProperty, new Binding("IsPrimaryKey"));
            ToolTip.SetTip(regenerateButton, "Generate a fresh GUID. Cloning a component normally needs a new alternate-key GUID so the new row doesn't collide with the source on deploy.");
            body.Children.Add(regenerateButton);

            var regenerateIcon = new PathIcon { Width = 16, Height = 16 };
            regenerateIcon.SetValue(PathIcon.DataProperty, new StaticResourceExtension("Refresh").ProvideValue(serviceProvider));
            regenerateButton.Content = regenerateIcon;

            var linkToggle = new ToggleButton
            {
                Margin = new Thickness(6, 0, 0, 0),
                Width = 32,
                Height = 30,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(linkToggle, 2);
            Grid.SetColumn(linkToggle, 4);
            // The TwoWay binding means that clicking the toggle writes SharedWithPrevious back to
            // the item, and a change made in the item moves the toggle.
            linkToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("SharedWithPrevious") { Mode = BindingMode.TwoWay });
            // The toggle is visible only when IsLinkable is true. For other items, column 4
            // collapses to zero width.
            linkToggle.Bind(Visual.IsVisibleProperty, new Binding("IsLinkable"));
            ToolTip.SetTip(linkToggle, "These variables share a source column — while linked they move as one. Toggle off to edit each independently.");
            body.Children.Add(linkToggle);

            // The Panel overlays the two link icons in one spot. Each icon is bound to
            // SharedWithPrevious itself, not to the toggle's IsChecked, but both follow the same
            // property.
            var linkIcons = new Panel();
            linkToggle.Content = linkIcons;

            var linkedIcon = new PathIcon { Width = 16, Height = 16 };
            linkedIcon.SetValue(PathIcon.DataProperty, new StaticResourceExtension("LinkVariant").ProvideValue(serviceProvider));
            linkedIcon.Bind(Visual.IsVisibleProperty, new Binding("SharedWithPrevious"));
            linkIcons.Children.Add(linkedIcon);

            var unlinkedIcon = new PathIcon { Width = 16, Height = 16 };
            unlinkedIcon.SetValue(PathIcon.DataProperty, new StaticResourceExtension("LinkVariantOff").ProvideValue(serviceProvider));
            unlinkedIcon.Bind(Visual.IsVisibleProperty, new Binding("!SharedWithPrevious"));
            linkIcons.Children.Add(unlinkedIcon);

            // The caller receives a card whose bindings are unresolved until a DataContext is set
            // on it or inherited from a parent, such as an items control.
            return card;
        }
    }
}
