/*
 * Builds Avalonia TreeDataGrid sources for three record kinds: deployment history, reversal steps
 * and per-table summaries. Each builder wraps the collection it is given in a flat source, adds
 * text columns in display order, and sets the row selection mode before returning. The history
 * grid adds an End Time column only when the caller passes true for start and end time support,
 * and it shows status as a symbol. Each call returns a new source bound to the collection passed
 * in.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using EldeTia.Foundation.Database.Interfaces;

namespace EldeTia.Client.Utils;

public static class DeploymentHistoryGridBuilder
{
    /// <summary>
    /// Columns show in the order they are added: Id, Work Item, Vers, Artifact, Start Time, End
    /// Time when enabled, and Status. Artifact is the only star-width column, so it takes the width
    /// the fixed columns leave over.
    /// </summary>
    public static FlatTreeDataGridSource<DeploymentHistoryRecord> BuildHistorySource(
        ReadOnlyObservableCollection<DeploymentHistoryRecord> items,
        bool supportsStartEndTimes)
    {
        var source = new FlatTreeDataGridSource<DeploymentHistoryRecord>(items);

        source.Columns.Add(new TextColumn<DeploymentHistoryRecord, int>("Id", x => x.Id, width: new GridLength(50), options: new TextColumnOptions<DeploymentHistoryRecord> { CanUserResizeColumn = false }));
        source.Columns.Add(new TextColumn<DeploymentHistoryRecord, string?>("Work Item", x => x.WorkItem, width: new GridLength(90), options: new TextColumnOptions<DeploymentHistoryRecord> { CanUserResizeColumn = true }));
        source.Columns.Add(new TextColumn<DeploymentHistoryRecord, int>("Vers", x => x.Version, width: new GridLength(50), options: new TextColumnOptions<DeploymentHistoryRecord> { CanUserResizeColumn = false }));
        source.Columns.Add(new TextColumn<DeploymentHistoryRecord, string?>("Artifact", x => x.Artifact, width: new GridLength(1, GridUnitType.Star), options: new TextColumnOptions<DeploymentHistoryRecord> { CanUserResizeColumn = true }));
        // A missing start time shows as an empty string. The comparers sort on the underlying
        // nullable DateTime rather than the formatted text. Nullable.Compare ranks null below any
        // value, so rows without a start time come first when sorting ascending and last when
        // sorting descending.
        source.Columns.Add(new TextColumn<DeploymentHistoryRecord, string>(
            "Start Time",
            x => x.StartTime.HasValue ? x.StartTime.Value.ToString("yyyy-MM-dd HH:mm") : "",
            width: new GridLength(130),
            options: new TextColumnOptions<DeploymentHistoryRecord>
            {
                CanUserResizeColumn = true,
                CompareAscending = (a, b) => Nullable.Compare(a?.StartTime, b?.StartTime),
                CompareDescending = (a, b) => Nullable.Compare(b?.StartTime, a?.StartTime)
            }));
        if (supportsStartEndTimes)
        {
            // This uses the same formatting and null ordering as Start Time. When the flag is
            // false, the grid has six columns instead of seven.
            source.Columns.Add(new TextColumn<DeploymentHistoryRecord, string>(
                "End Time",
                x => x.EndTime.HasValue ? x.EndTime.Value.ToString("yyyy-MM-dd HH:mm") : "",
                width: new GridLength(130),
                options: new TextColumnOptions<DeploymentHistoryRecord>
                {
                    CanUserResizeColumn = true,
                    CompareAscending = (a, b) => Nullable.Compare(a?.EndTime, b?.EndTime),
                    CompareDescending = (a, b) => Nullable.Compare(b?.EndTime, a?.EndTime)
                }));
        }
        source.Columns.Add(CreateStatusColumn());

        // The null-forgiving operator assumes the source has a row selection model. With single
        // select on, at most one history row can be selected at a time.
        source.RowSelection!.SingleSelect = true;

        return source;
    }

    /// <summary>
    /// Sorting uses the raw status character, not the displayed symbol. For example, the values
    /// null, 'S' and 'F' sort ascending as null, 'F', 'S', because 'F' has a lower character code
    /// than 'S'.
    /// </summary>
    private static IColumn<DeploymentHistoryRecord> CreateStatusColumn()
    {
        return new TextColumn<DeploymentHistoryRecord, string>(
            "Status",
            x => GetStatusText(x.Status),
            width: new GridLength(55),
            options: new TextColumnOptions<DeploymentHistoryRecord>
            {
                CanUserResizeColumn = false,
                CompareAscending = (a, b) => Nullable.Compare(a?.Status, b?.Status),
                CompareDescending = (a, b) => Nullable.Compare(b?.Status, a?.Status)
            });
    }

    /// <summary>
    /// The match is case-sensitive, so lowercase 's' and null both show "?".
    /// </summary>
    private static string GetStatusText(char? status)
    {
        return status switch
        {
            'S' => "✓",
            'F' => "✗",
            _ => "?"
        };
    }

    /// <summary>
    /// Name has 2-star width and Category has 1-star width, so Name gets twice Category's share of
    /// the leftover width. There are no custom comparers, so sorting uses each column's displayed
    /// value.
    /// </summary>
    public static FlatTreeDataGridSource<DeploymentReversalRecord> BuildReversalSource(
        ReadOnlyObservableCollection<DeploymentReversalRecord> items)
    {
        var source = new FlatTreeDataGridSource<DeploymentReversalRecord>(items);
        source.Columns.Add(new TextColumn<DeploymentReversalRecord, int>("Ord", x => x.Sequence, width: new GridLength(45), options: new TextColumnOptions<DeploymentReversalRecord> { CanUserResizeColumn = false }));
        source.Columns.Add(new TextColumn<DeploymentReversalRecord, string?>("Category", x => x.Category, width: new GridLength(1, GridUnitType.Star), options: new TextColumnOptions<DeploymentReversalRecord> { CanUserResizeColumn = true }));
        source.Columns.Add(new TextColumn<DeploymentReversalRecord, string>("Name", x => x.Name, width: new GridLength(2, GridUnitType.Star), options: new TextColumnOptions<DeploymentReversalRecord> { CanUserResizeColumn = true }));
        source.RowSelection!.SingleSelect = true;
        return source;
    }

    public static FlatTreeDataGridSource<DeploymentSummaryRecord> BuildSummarySource(
        ReadOnlyObservableCollection<DeploymentSummaryRecord> items)
    {
        var source = new FlatTreeDataGridSource<DeploymentSummaryRecord>(items);
        source.Columns.Add(new TextColumn<DeploymentSummaryRecord, string?>("Table Name", x => x.TableName, width: new GridLength(2, GridUnitType.Star), options: new TextColumnOptions<DeploymentSummaryRecord> { CanUserResizeColumn = true }));
        source.Columns.Add(new TextColumn<DeploymentSummaryRecord, int>("Inserted", x => x.Inserted, width: new GridLength(70), options: new TextColumnOptions<DeploymentSummaryRecord> { CanUserResizeColumn = false }));
        source.Columns.Add(new TextColumn<DeploymentSummaryRecord, int>("Updated", x => x.Updated, width: new GridLength(70), options: new TextColumnOptions<DeploymentSummaryRecord> { CanUserResizeColumn = false }));
        source.Columns.Add(new TextColumn<DeploymentSummaryRecord, int>("Deleted", x => x.Deleted, width: new GridLength(70), options: new TextColumnOptions<DeploymentSummaryRecord> { CanUserResizeColumn = false }));
        // Unlike the history and reversal grids, this grid lets the user select several rows at
        // once.
        source.RowSelection!.SingleSelect = false;
        return source;
    }
}
