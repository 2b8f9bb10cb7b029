/*
 * Holds one generated clone's spec, component, on-disk path, rewritten script and hash plan
 * together.
 */
using System.IO.Compression;
using EldeTia.Client.Extensions;
using EldeTia.Foundation;
using EldeTia.Common.Logging;
using EldeTia.Client.Contracts.Models;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// As a positional record, equality compares all five members, script text included.
/// </summary>
internal sealed record GeneratedClone(
    CloneSpec Spec,
    SqlComponent Component,
    string OnDiskPath,
    string RawRewrittenScript,
    CloneHashPlanner.HashPlan HashPlan);
