/*
 * Checks the version-control events a GitVersionControlSession publishes for pull, commit, branch
 * switch and file replacement. Each test prepares clones with GitRepos, then opens a second
 * session on the same working tree whose event aggregator feeds a Recorder. The recorder stores
 * each event with the probed file's content at the moment the event was handled, which shows
 * whether it arrived before or after the working tree changed. Wait polls for up to about five
 * seconds before asserting.
 */
using System.Collections.Concurrent;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Services;
using EldeTia.Foundation;
using EldeTia.Git;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git.Tests;

/// <summary>
/// The version-control events the session publishes at each operation, as the client's views read them.
/// </summary>
public class GitSessionEventTests : IDisposable
{
    private readonly GitRepos _repos = new();
    private static readonly CancellationToken None = CancellationToken.None;

    public void Dispose() => _repos.Dispose();

    /// <summary>
    /// Records each event with what the probe reads of the working tree when the event is handled.
    /// </summary>
    private sealed class Recorder(Func<string> probe) : IHandle<VersionControlEvent>
    {
        public ConcurrentQueue<(VersionControlEventType Type, string? Context, IList<string> Paths, string Seen)> Events { get; } = new();

        /// <summary>
        /// The probe runs inside Handle, so Seen records the working tree at the moment the event
        /// is delivered.
        /// </summary>
        public void Handle(VersionControlEvent message) => Events.Enqueue((message.EventType, message.Context, message.Paths, probe()));

        public async Task<(VersionControlEventType Type, string? Context, IList<string> Paths, string Seen)> Wait(VersionControlEventType type)
        {
            // Polls every 50 ms, at most 100 times, then asserts exactly one event of the
            // requested type; a missing event fails the Single assertion.
            for (var i = 0; i < 100 && !Events.Any(e => e.Type == type); i++)
                await Task.Delay(50);
            return Assert.Single(Events, e => e.Type == type);
        }
    }

    /// <summary>
    /// A second session on the clone's working tree, publishing to a recorder that probes file.
    /// </summary>
    private static (GitVersionControlSession Session, Recorder Recorder) Watched(GitVersionControlSession clone, string file)
    {
        var events = new EventAggregatorService();
        // A missing file probes as an empty string.
        var recorder = new Recorder(() => File.Exists(Path.Combine(clone.LocalWorkspacePath, file)) ? GitRepos.Read(clone, file) : "");
        events.Subscribe(recorder);
        // The session is new but shares the clone's folder, and the clone's own aggregator is
        // separate, so events from the setup steps are not recorded.
        return (new GitVersionControlSession(events, () => null, clone.LocalWorkspacePath, true), recorder);
    }

    [Fact]
    public async Task Pull_stopping_on_a_conflict_publishes_merge_and_incoming_events()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "one.sql", "base", "base");
        await a.Push(None);
        var b = _repos.Clone("b");
        await GitRepos.CommitFile(a, "one.sql", "from a", "a");
        await a.Push(None);
        // a and b both change one.sql from base, and a pushes first, so b's pull must conflict.
        await GitRepos.CommitFile(b, "one.sql", "from b", "b");
        var (session, recorder) = Watched(b, "one.sql");

        await Assert.ThrowsAsync<GitMergeConflictException>(() => session.Pull(None));

        // MergeStarted is the first event, handled while one.sql still holds b's text.
        Assert.Equal(VersionControlEventType.MergeStarted, recorder.Events.First().Type);
        Assert.Equal("from b", recorder.Events.First().Seen);
        await recorder.Wait(VersionControlEventType.MergeComplete);
        await recorder.Wait(VersionControlEventType.Pull);
        // The Updated event after a conflicted pull carries no context.
        Assert.Null((await recorder.Wait(VersionControlEventType.Updated)).Context);
    }

    [Fact]
    public async Task Commit_publishes_commit_with_its_sha_and_paths()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "one.sql", "base", "base");
        var (session, recorder) = Watched(a, "one.sql");

        // Commit arrives with the new sha and the staged paths, then Committed with the same sha.
        var sha = await GitRepos.CommitFile(session, "two.sql", "two", "second");

        var commit = await recorder.Wait(VersionControlEventType.Commit);
        Assert.Equal(sha, commit.Context);
        Assert.Equal(["two.sql"], commit.Paths);
        Assert.Equal(sha, (await recorder.Wait(VersionControlEventType.Committed)).Context);
    }

    [Fact]
    public async Task Branch_switch_publishes_changing_before_and_changed_after()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "one.sql", "main", "main");
        // a ends up on branch other, where one.sql reads 'other', while main still reads 'main'.
        await a.CreateBranch("other", null, false, None);
        await a.ChangeBranch(new VersionControlBranch("other", false), None);
        await GitRepos.CommitFile(a, "one.sql", "other", "other");
        var (session, recorder) = Watched(a, "one.sql");

        await session.ChangeBranch(new VersionControlBranch("main", false), None);

        // BranchChanging is handled before checkout and sees the old content; BranchChanged sees
        // main's content and carries no context.
        Assert.Equal((VersionControlEventType.BranchChanging, "other"), (recorder.Events.First().Type, recorder.Events.First().Seen));
        var changed = await recorder.Wait(VersionControlEventType.BranchChanged);
        Assert.Null(changed.Context);
        Assert.Equal("main", changed.Seen);
        await recorder.Wait(VersionControlEventType.BranchSwitched);
    }

    [Fact]
    public async Task Failed_branch_switch_publishes_changed_as_checkout_failed()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "one.sql", "main", "main");
        var (session, recorder) = Watched(a, "one.sql");

        // A missing branch makes the switch throw; BranchChanged still arrives, with
        // CheckoutFailed as its context, but BranchSwitched never does.
        await Assert.ThrowsAnyAsync<Exception>(() => session.ChangeBranch(new VersionControlBranch("missing", false), None));

        Assert.Equal("CheckoutFailed", (await recorder.Wait(VersionControlEventType.BranchChanged)).Context);
        Assert.DoesNotContain(recorder.Events, e => e.Type == VersionControlEventType.BranchSwitched);
    }

    [Fact]
    public async Task Replacing_a_file_with_a_version_publishes_checkout_events_for_it()
    {
        var a = _repos.Clone("a");
        var first = await GitRepos.CommitFile(a, "one.sql", "v1", "v1");
        await GitRepos.CommitFile(a, "one.sql", "v2", "v2");
        var (session, recorder) = Watched(a, "one.sql");

        // Writing the old version to a path outside the working tree publishes nothing.
        await session.WriteVersionControlEntry(first, "one.sql", Path.Combine(_repos.Root, "elsewhere.sql"), None);
        Assert.Empty(recorder.Events);

        // Writing it over the tracked file publishes CheckingOutChange, which sees v2 and names
        // one.sql, then CheckedOutChange, which sees v1 and has no context.
        await session.WriteVersionControlEntry(first, "one.sql", Path.Combine(a.LocalWorkspacePath, "one.sql"), None);

        var changing = recorder.Events.First();
        Assert.Equal((VersionControlEventType.CheckingOutChange, "v2", "one.sql"), (changing.Type, changing.Seen, Assert.Single(changing.Paths)));
        var changed = await recorder.Wait(VersionControlEventType.CheckedOutChange);
        Assert.Equal((null, "v1"), (changed.Context, changed.Seen));
    }
}
