using System.Data;
using EldeTia.Common;
using EldeTia.Database.Services.Interfaces;

namespace EldeTia.Database.Model;

/// <summary>
/// Options for rendering a data document into a target vendor.
/// </summary>
public sealed class ExpansionOptions
{
    /// <summary>
    /// The vendor the document is rendered for.
    /// </summary>
    public DatabaseVendor TargetVendor { get; init; }

    /// <summary>
    /// This takes the enum's default value when it is not set.
    /// </summary>
    public DriftPolicy DriftPolicy { get; init; }

    /// <summary>
    /// An optional connection the target is rendered into.
    /// </summary>
    public IDbConnection? TargetConnection { get; init; }

    /// <summary>
    /// The model service the target is rendered against; optional.
    /// </summary>
    public IDatabaseModelService? TargetModelService { get; init; }
}
