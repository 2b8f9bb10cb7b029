/*
 * Lays out children top to bottom in columns, filling each column before moving right, with no
 * column holding more than MaxRows items. Layout picks a per-column cap and the length of each
 * column. MeasureOverride and ArrangeOverride both call it with the current child count, so they
 * walk the children in the same column groups.
 */
using Avalonia;
using Avalonia.Controls;

namespace EldeTia.Client.Controls;

public class ColumnWrapPanel : Panel
{
    public static readonly StyledProperty<int> MaxRowsProperty =
        AvaloniaProperty.Register<ColumnWrapPanel, int>(nameof(MaxRows), 10);

    public int MaxRows { get => GetValue(MaxRowsProperty); set => SetValue(MaxRowsProperty, value); }

    private (int MaxItemsPerRow, IReadOnlyList<int> ItemsPerColumn) Layout(int itemCount)
    {
        if (itemCount == 0)
        {
            return (0, []);
        }

        int maxItemsPerRow = 0;
        // Prefers the largest cap, from MaxRows down to 2, that divides the count evenly. For
        // example, 12 items with MaxRows 10 give 6, which makes two full columns.
        for (int i = MaxRows; i >= 2; i--)
        {
            if (itemCount % i == 0)
            {
                maxItemsPerRow = i;
                break;
            }
        }
        if (maxItemsPerRow == 0)
        {
            int bestRemainder = int.MaxValue;
            // With no exact divisor, this takes the cap that leaves the smallest remainder, and a
            // tie keeps the larger cap because the comparison is strict. For example, 13 items
            // with MaxRows 10 give remainders 3, 4, 5 and 6 for caps 10 down to 7, then 1 for 6,
            // and no smaller remainder follows, so the cap is 6.
            for (int i = MaxRows; i >= 2; i--)
            {
                int remainder = itemCount % i;
                if (remainder < bestRemainder)
                {
                    bestRemainder = remainder;
                    maxItemsPerRow = i;
                }
            }
            // Reached only when MaxRows is below 2, so both loops above were skipped.
            if (maxItemsPerRow == 0)
            {
                maxItemsPerRow = MaxRows;
            }
        }

        // Items are spread evenly, with the first columns taking one extra each. For example, 13
        // items with cap 6 give 3 columns holding 5, 4 and 4.
        int numberOfColumns = (int)Math.Ceiling((double)itemCount / maxItemsPerRow);
        int baseItemsPerColumn = itemCount / numberOfColumns;
        int extraItems = itemCount % numberOfColumns;

        int[] itemsPerColumn = new int[numberOfColumns];
        for (int i = 0; i < numberOfColumns; i++)
        {
            itemsPerColumn[i] = baseItemsPerColumn + (i < extraItems ? 1 : 0);
        }

        return (maxItemsPerRow, itemsPerColumn);
    }

    protected override Size MeasureOverride(Size available)
    {
        (int maxItemsPerRow, IReadOnlyList<int> itemsPerColumn) = Layout(Children.Count);
        if (maxItemsPerRow == 0)
        {
            return new Size(0, 0);
        }

        // The desired width is the sum of each column's widest child, and the desired height is
        // the tallest column's summed height.
        int i = 0;
        double width = 0, rowHeight = 0;

        foreach (int numberOfItemsInColumn in itemsPerColumn)
        {
            double columnWidth = 0, columnHeight = 0;
            for (int itemIndex = 0; itemIndex < numberOfItemsInColumn; itemIndex++)
            {
                Control child = Children[i++];
                child.Measure(available);
                columnWidth = Math.Max(columnWidth, child.DesiredSize.Width);
                columnHeight += child.DesiredSize.Height;
            }
            width += columnWidth;
            rowHeight = Math.Max(rowHeight, columnHeight);
        }

        return new Size(width, rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        (_, IReadOnlyList<int> itemsPerColumn) = Layout(Children.Count);

        int i = 0;
        double elementLeft = 0;

        foreach (int numberOfItemsInColumn in itemsPerColumn)
        {
            double elementTop = 0;
            double maxWidth = 0;

            for (int itemIndex = 0; itemIndex < numberOfItemsInColumn; itemIndex++)
            {
                Control child = Children[i++];
                Size size = child.DesiredSize;
                // Children keep their measured size rather than stretching. Each column starts
                // just right of the previous column's widest child.
                child.Arrange(new Rect(new Point(elementLeft, elementTop), size));
                maxWidth = Math.Max(maxWidth, size.Width);
                elementTop += size.Height;
            }

            elementLeft += maxWidth;
        }

        return finalSize;
    }
}
