/*
 * Exercises the data document pipeline using the small Items documents from the shared Documents
 * fixture. The cases cover writing a document with its shared definition into a workspace and
 * reading it back, refusing a document whose definition is gone, three-way merging, building and
 * inverting changesets, and row checksums. Only the first two tests touch the temporary workspace
 * folder, which is deleted after each test.
 */
using System.Text.Json.Nodes;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services;

namespace EldeTia.Database.Tests;

public sealed class DataDocumentTests : IDisposable
{
    private readonly string _workspace = Directory.CreateTempSubdirectory("eldetia-db-").FullName;

    public void Dispose() => Directory.Delete(_workspace, recursive: true);

    [Fact]
    public void DocumentWrittenIntoAWorkspaceReadsBackWithItsSharedDefinition()
    {
        var document = Documents.Sync(Documents.Row(1, "Bolt", "0.25"), Documents.Row(2, "Nut", "0.10"));
        var path = Path.Combine(_workspace, "components", "Sales", "Items.json");

        // Write places the definition under a root derived from the document path and category;
        // the assertion below shows it lands in DefinitionLocation.FolderName/Sales directly under
        // the workspace root, beside the components folder.
        var written = DataDocumentStore.Write(path, document, Documents.Template(), DefinitionLocation.RootFor(path, document.Category));

        Assert.NotNull(written.DefinitionPath);
        Assert.StartsWith(Path.Combine(_workspace, DefinitionLocation.FolderName, "Sales"), written.DefinitionPath);

        // Reading resolves the definition by searching above the document's path, so the reread
        // document must serialize exactly like the original and keep its single schema-only
        // RowVersion column.
        var read = DataDocumentSerializer.Deserialize(File.ReadAllText(path), FolderDefinitionSource.AboveDocument(path), path);

        Assert.Equal(DataDocumentSerializer.Serialize(document), DataDocumentSerializer.Serialize(read));
        Assert.Equal("Bolt", (string)read.Tables[0].Rows[0]["Name"]!);
        Assert.Equal("RowVersion", Assert.Single(read.Tables[0].SchemaOnlyColumns!).Name);
    }

    [Fact]
    public void SharedDocumentWithoutItsDefinitionIsRefused()
    {
        var document = Documents.Sync(Documents.Row(1, "Bolt", "0.25"));
        var path = Path.Combine(_workspace, "components", "Sales", "Items.json");
        var written = DataDocumentStore.Write(path, document, Documents.Template(), DefinitionLocation.RootFor(path, document.Category));

        // Once the definition file is gone, the written text still refers to it, and deserializing
        // is expected to throw.
        File.Delete(written.DefinitionPath!);

        Assert.ThrowsAny<Exception>(() => DataDocumentSerializer.Deserialize(written.Text, FolderDefinitionSource.AboveDocument(path), path));
    }

    [Fact]
    public void ChangesBothSidesMadeMergeAndAClashIsReported()
    {
        var template = Documents.Template();
        var baseDocument = Documents.Sync(Documents.Row(1, "Bolt", "0.25"), Documents.Row(2, "Nut", "0.10"));
        var ours = Documents.Sync(Documents.Row(1, "Bolt", "0.30"), Documents.Row(2, "Nut", "0.10"), Documents.Row(3, "Washer", "0.05"));
        var theirs = Documents.Sync(Documents.Row(1, "Bolt", "0.25"), Documents.Row(2, "Nut", "0.12"));

        // Ours raises row 1 from 0.25 to 0.30 and adds row 3, while theirs raises row 2 from 0.10
        // to 0.12. The edits touch different rows, so all three land in the result and no conflict
        // is reported.
        var (merged, conflicts) = DataDocumentMerger.Merge(template, baseDocument, ours, theirs);

        Assert.Empty(conflicts);
        var rows = merged.Tables.Single().Rows.ToDictionary(r => (int)r["Id"]!, r => (string)r["Price"]!);
        Assert.Equal(new Dictionary<int, string> { [1] = "0.30", [2] = "0.12", [3] = "0.05" }, rows);

        var clash = Documents.Sync(Documents.Row(1, "Bolt", "0.40"), Documents.Row(2, "Nut", "0.10"));
        // Here both sides change row 1 from 0.25, ours to 0.30 and theirs to 0.40. The merger
        // reports one conflict holding both rows and keeps our 0.30 in the result.
        var (kept, clashes) = DataDocumentMerger.Merge(template, baseDocument, ours, clash);

        var conflict = Assert.Single(clashes);
        Assert.Equal("0.30", (string)conflict.Ours!["Price"]!);
        Assert.Equal("0.40", (string)conflict.Theirs!["Price"]!);
        Assert.Equal("0.30", (string)kept.Tables.Single().Rows.Single(r => (int)r["Id"]! == 1)["Price"]!);
    }

    [Fact]
    public void ChangesetMatchesAnAlternateKeyThatDiffersOnlyInCase()
    {
        var template = Documents.Template();
        // Changeset mode with primary-key merging turned off and Name marked as an alternative
        // key; 'Bolt' and 'BOLT' differ only in case and must pair up as one Update rather than a
        // delete plus an insert.
        template.DeployModeString = "changeset";
        template.Tables[0].PrimaryKeyMerge = false;
        template.Tables[0].Columns[1].AlternativeKeyString = "true";
        var baseDocument = Documents.Sync(Documents.Row(1, "Bolt", "0.25"));
        var branch = Documents.Sync(Documents.Row(1, "BOLT", "0.30"));

        var changeset = ChangesetBuilder.Build(template, baseDocument, branch, new DataDocumentChangeset { WorkItem = "JIRA-7" });

        Assert.Equal(DataDocumentChangeKind.Update, Assert.Single(changeset.Tables[0].Changes!).Kind);
    }

    [Fact]
    public void InvertedChangesetUndoesEachChangeAndInvertsBack()
    {
        var changeset = Documents.Changeset(
            new DataDocumentChange { After = Documents.Row(3, "Washer", "0.05") },
            new DataDocumentChange { Before = Documents.Row(1, "Bolt", "0.25"), After = Documents.Row(1, "Bolt", "0.30") },
            new DataDocumentChange { Before = Documents.Row(2, "Nut", "0.10") });

        // A change with only After is an insert, one with both is an update, and one with only
        // Before is a delete. Inversion swaps Before and After, so the kinds become delete,
        // update, insert, and the update's Before becomes 0.30.
        var inverse = ChangesetInverter.Invert(changeset);

        Assert.Equal(
            [DataDocumentChangeKind.Delete, DataDocumentChangeKind.Update, DataDocumentChangeKind.Insert],
            inverse.Tables[0].Changes!.Select(c => c.Kind));
        Assert.Equal("0.30", (string)inverse.Tables[0].Changes![1].Before!["Price"]!);
        // Inverting twice must restore the original exactly. A sync document carries no changeset
        // to invert and is rejected with ArgumentException.
        Assert.Equal(DataDocumentSerializer.Serialize(changeset), DataDocumentSerializer.Serialize(ChangesetInverter.Invert(inverse)));
        Assert.Throws<ArgumentException>(() => ChangesetInverter.Invert(Documents.Sync()));
    }

    [Fact]
    public void ChecksumOfADocumentChangesWhenARowChanges()
    {
        var document = Documents.Sync(Documents.Row(1, "Bolt", "0.25"), Documents.Row(2, "Nut", "0.10"));
        var reordered = Documents.Sync(Documents.Row(2, "Nut", "0.10"), Documents.Row(1, "Bolt", "0.25"));
        var changed = Documents.Sync(Documents.Row(1, "Bolt", "0.26"), Documents.Row(2, "Nut", "0.10"));

        // The hash ignores row order but changes when any value changes, here a price from 0.25 to
        // 0.26; its length is HexLength.
        var hash = DataDocumentChecksums.RowsHash(document);

        Assert.Equal(DataDocumentChecksums.HexLength, hash.Length);
        Assert.Equal(hash, DataDocumentChecksums.RowsHash(reordered));
        Assert.NotEqual(hash, DataDocumentChecksums.RowsHash(changed));
    }

    [Fact]
    public void StoredChecksumIsCarriedOnlyFromADocumentWithTheSameRows()
    {
        var stored = Documents.Sync(Documents.Row(1, "Bolt", "0.25"));
        // The stored checksum's RowsHash is computed from its own rows. CarriedFrom returns that
        // checksum only for a document with the same row hash, and null once a price differs.
        stored.Checksum = new DataDocumentChecksum { RowsHash = DataDocumentChecksums.RowsHash(stored), Data = "0123456789abcdef" };

        var same = Documents.Sync(Documents.Row(1, "Bolt", "0.25"));
        var changed = Documents.Sync(Documents.Row(1, "Bolt", "0.26"));

        Assert.Equal("0123456789abcdef", DataDocumentChecksums.CarriedFrom(same, [stored])?.Data);
        Assert.Null(DataDocumentChecksums.CarriedFrom(changed, [stored]));
    }
}
