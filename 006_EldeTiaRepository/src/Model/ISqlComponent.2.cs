/*
 * Declares the metadata each component exposes: fixed identity fields, plus mutable file, version,
 * extraction, content, status, template and variable fields.
 */
using System;
using System.Collections.Generic;

namespace EldeTia.Repository.Model;

/// <summary>
/// Id, Category and Name are get-only, so implementers must set them at construction or compute
/// them; callers can reassign every other field except RelativeFileName.
/// </summary>
public interface ISqlComponent
{
    string                     Id               { get; }
    string                     Category         { get; }
    string                     Name             { get; }
    string                     FileName         { get; set; }
    string                     VersionStatus    { get; set; }
    DateTime?                  ExtractedDate    { get; set; }
    string                     ExtractedFrom    { get; set; }
    DateTime?                  UpdatedDate      { get; set; }
    string                     ContentHash      { get; set; }
    long                       ContentSize      { get; set; }
    string                     DatabaseStatus   { get; set; }
    string                     DefinitionId     { get; set; }
    string                     TemplateName     { get; set; }
    Dictionary<string, string> Variables        { get; set; }
    /// <summary>
    /// Get-only, unlike FileName, which callers may set.
    /// </summary>
    string                     RelativeFileName { get; }
}
