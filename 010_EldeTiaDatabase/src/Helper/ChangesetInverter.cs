/*
 * Reads changeset documents and builds their inverses. ChangesetIn narrows a file path down to a
 * readable changeset, and Invert copies every document-level and table-level member while swapping
 * each change's before and after.
 */
namespace EldeTia.Database.Helper;

using EldeTia.Database.Model;
using EldeTia.Templates.Model;

using System;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>The inverse of a recorded changeset — what undoing it applies: each change's after becomes its before and each before its after;
/// everything else is carried over unchanged. The inverse of an inverse is the original.</summary>
public static class ChangesetInverter
{
    /// <summary>The document at <paramref name="filePath"/> when it is a readable changeset, otherwise null.</summary>
    public static DataDocument? ChangesetIn(string filePath)
    {
        if (!DataDocumentArtifact.IsDataDocument(filePath) || filePath is null)
        {
            return null;
        }

        var document = DataDocumentArtifact.Read(filePath);
        // Documents recorded with any other operation are treated like unreadable ones and give
        // null.
        return document is null || document.Operation != DataDocumentOperation.Changeset ? null : document;
    }

    public static DataDocument Invert(DataDocument changeset)
    {
        ArgumentNullException.ThrowIfNull(changeset);
        // Anything but a changeset throws an ArgumentException naming its category and name.
        if (changeset.Operation != DataDocumentOperation.Changeset)
        {
            throw new ArgumentException($"'{changeset.Category}/{changeset.Name}' is not a changeset", nameof(changeset));
        }

        // Variables gets a new instance built from the original's, and each change's rows are
        // deep-cloned, so editing the inverse leaves the original's variables and rows untouched.
        // Other members are assigned as they stand. A table whose Changes is null gets an empty
        // list, and a null before or after stays null on its swapped side.
        return new DataDocument
        {
            Operation = DataDocumentOperation.Changeset,
            Changeset = changeset.Changeset,
            Template = changeset.Template,
            TemplateVersion = changeset.TemplateVersion,
            StructuralFingerprint = changeset.StructuralFingerprint,
            TemplateScript = changeset.TemplateScript,
            Category = changeset.Category,
            Name = changeset.Name,
            FileName = changeset.FileName,
            SourceVendor = changeset.SourceVendor,
            LicensedTo = changeset.LicensedTo,
            TargetDatabaseExpression = changeset.TargetDatabaseExpression,
            DatabaseContextName = changeset.DatabaseContextName,
            Variables = new(changeset.Variables),
            LookupSchemas = changeset.LookupSchemas,
            Tables = changeset.Tables.Select(table => new DataDocumentTable
            {
                Id = table.Id,
                Schema = table.Schema,
                Name = table.Name,
                Columns = table.Columns,
                SchemaOnlyColumns = table.SchemaOnlyColumns,
                XmlSubstitutions = table.XmlSubstitutions,
                Changes = (table.Changes ?? []).Select(change => new DataDocumentChange
                {
                    Before = change.After?.DeepClone() as JsonObject,
                    After = change.Before?.DeepClone() as JsonObject,
                }).ToList(),
            }).ToList(),
        };
    }
}
