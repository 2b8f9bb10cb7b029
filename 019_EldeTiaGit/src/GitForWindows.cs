/*
 * Turns git output into commit entries and stash items, where byte 0x1e ends a record and 0x1f
 * ends a field. Both methods rewind the stream and read it in 1024-byte chunks. Field bytes build
 * up across chunk boundaries, so a field split between reads is still decoded whole as UTF-8. Each
 * record is yielded as soon as its separator arrives, and a record left unterminated at end of
 * stream is yielded after the loop.
 */
using System.Runtime.CompilerServices;
using VersionControlCommitEntry = EldeTia.VersionControl.VersionControl.VersionControlCommitEntry;
using VersionControlSystem = EldeTia.Foundation.VersionControlSystem;

namespace EldeTia.Git;

public partial class GitForWindows
{
	internal static async IAsyncEnumerable<VersionControlCommitEntry> ReadCommitEntries(Stream stream, VersionControlSystem vcs, [EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		// Rewinding needs a seekable stream and always parses from the start, whatever position
		// the caller left.
		stream.Position = 0;
		using var reader = new AsyncBinaryReader(stream, System.Text.Encoding.UTF8);

		byte[] bytes = await reader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false);
		List<byte> fieldBytes = [];
		int entry = 0;
		VersionControlCommitEntry? commit = null;

		// An empty read marks the end. On cancellation the loop breaks, but a partly built commit
		// is still yielded below.
		while (bytes.Length != 0)
		{
			if (cancellationToken.IsCancellationRequested)
				break;

			// NUL bytes are dropped from commit fields here, while ReadStashedItems keeps them.
			foreach (byte b in bytes)
				if (b == 0x1e)
				{
					var completed = commit;
					commit = null;
					entry = 0;
					fieldBytes.Clear();

					if (completed != null)
						yield return completed;
				}
				else if (b == 0x1f)
				{
					var s = System.Text.Encoding.UTF8.GetString(fieldBytes.ToArray());
					fieldBytes.Clear();

					// The first field constructs the entry. There is no case for the third field,
					// so it is decoded and discarded, and fields after the sixth are ignored.
					switch (entry)
					{
						case 0:
							commit = new(s, vcs);
							break;

						case 1:
							if (commit != null)
								commit.Author = s;
							break;

						case 3:
							if (commit != null)
								commit.ShortMessage = s;
							break;

						case 4:
							if (commit != null)
								commit.Message = s;
							break;

						case 5:
							if (commit != null)
								commit.CommitTime = UnixTimeStampToDateTime(s);
							break;
					}

					if (commit != null)
						entry++;
				}
				else if (b != 0)
					fieldBytes.Add(b);

			bytes = await reader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false);
		}

		if (commit != null)
			yield return commit;
	}

	internal static async IAsyncEnumerable<GitStashedItem> ReadStashedItems(Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		stream.Position = 0;
		using var reader = new AsyncBinaryReader(stream, System.Text.Encoding.UTF8);

		byte[] bytes = await reader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false);
		List<byte> fieldBytes = [];
		int entry = 0;
		GitStashedItem? stash = null;

		while (bytes.Length != 0)
		{
			if (cancellationToken.IsCancellationRequested)
				break;

			foreach (byte b in bytes)
				if (b == 0x1e)
				{
					var completed = stash;
					stash = null;
					entry = 0;

					if (completed != null)
						yield return completed;
				}
				else if (b == 0x1f)
				{
					var s = System.Text.Encoding.UTF8.GetString(fieldBytes.ToArray());
					fieldBytes.Clear();

					// Fields are: constructor value, stash time, RefId, then the combined branch
					// and message.
					switch (entry)
					{
						case 0:
							stash = new(s);
							break;

						case 1:
							if (stash != null)
								stash.StashedDateTime = UnixTimeStampToDateTime(s);
							break;

						case 2:
							if (stash != null)
								stash.RefId = s;
							break;

						case 3:
							try
							{
								// the Stashed message comes combined with the branch name as "On <branch name>: <description of stashed item", or "WIP on <branch name>: ..." when stashed without one
								s = s[..s.IndexOf(':')] + '\u001f' + s[(s.IndexOf(':') + 1)..];
								// For "On main: fix" the first colon becomes 0x1f, giving Branch
								// "main" and Name "fix". With no colon, IndexOf gives -1, the
								// slice throws, and the catch stores the whole text as Name.
								var names = s.Split('\u001f');

								if (stash != null)
								{
									stash.Branch = names[0].Replace("WIP on ", string.Empty).Replace("On ", string.Empty);
									stash.Name = names[1].Trim();
								}
							}
							catch (Exception)
							{
								if (stash != null)
									stash.Name = s;
							}
							break;
					}
					if (stash != null)
						entry++;
				}
				else { fieldBytes.Add(b); }

			bytes = await reader.ReadBytesAsync(1024, cancellationToken).ConfigureAwait(false);
		}

		if (stash != null)
			yield return stash;
	}
}
