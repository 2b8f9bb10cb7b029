using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Services;

/// <summary>
/// Checks many components' documents against one database.
/// </summary>
public sealed class ChangeCheckEngine
{
   private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

   /// <summary>
   /// Reading happens 200 documents at a time with 4 readers, so local decisions are reported while
   /// later chunks are still unread.
   /// </summary>
   private const int ReadChunk = 200;
   private const int ReadParallelism = 4;
   /// <summary>
   /// Two components failing alone with the batch's exact message count as proof that the failure
   /// belongs to the template, not to the rows.
   /// </summary>
   private const int AlikeFailures = 2;

   private readonly IScriptService _scriptService;
   private readonly SemaphoreSlim _statements;

   /// <summary>How many components one script run asks about; every run is one statement.</summary>
   public int BatchSize => DataDocumentChecksums.BatchSize;

   /// <summary>
   /// The most concurrent checksum statements the engine runs against the database.
   /// </summary>
   public int Parallelism { get; }

   /// <summary>
   /// Creates an engine that gets its scripters from <paramref name="scriptService"/>.
   /// </summary>
   /// <param name="scriptService">Gives the scripter for a template.</param>
   /// <param name="parallelism">
   /// The most concurrent checksum statements; values below 1 give the default of 10.
   /// </param>
   public ChangeCheckEngine(IScriptService scriptService, int parallelism)
   {
      ArgumentNullException.ThrowIfNull(scriptService);

      _scriptService = scriptService;
      // For example, 0 or -3 gives 10; the semaphore is sized to match, so Parallelism is also the
      // most connections open at once.
      Parallelism = parallelism < 1 ? 10 : parallelism;
      _statements = new SemaphoreSlim(Parallelism, Parallelism);
   }

   /// <summary>
   /// Checks every subject against the connection's database and reports, from time to time, what
   /// has been decided. The outcomes arrive in no particular order, batch by batch.
   /// </summary>
   public async Task CheckAsync(
      IDatabaseSession session, DataTemplate template,
      IReadOnlyList<ChangeCheckSubject> subjects,
      Func<IReadOnlyList<ChangeCheckOutcome>, Task> onBatch, CancellationToken cancellationToken)
   {
      ArgumentNullException.ThrowIfNull(session);
      ArgumentNullException.ThrowIfNull(template);
      ArgumentNullException.ThrowIfNull(subjects);
      ArgumentNullException.ThrowIfNull(onBatch);

      if (subjects.Count == 0)
      {
         return;
      }

      var vendor = session.DatabaseVendor;
      // The scripter is looked up before any document is read, but a missing one only matters once
      // something needs the database.
      var script = ScriptFor(session, template);
      var fingerprint = StructuralFingerprint.Compute(template);

      var toCompare = new List<(ChangeCheckSubject Subject, DataDocumentChecksum Stored)>();

      // The documents are read in chunks, a few at a time; what a chunk decides without the
      // database is reported before the next chunk is read.
      foreach (var chunk in subjects.Chunk(ReadChunk))
      {
         var decided = new System.Collections.Concurrent.ConcurrentBag<ChangeCheckOutcome>();
         var comparable = new System.Collections.Concurrent.ConcurrentBag<(ChangeCheckSubject Subject, DataDocumentChecksum Stored)>();

         await Parallel.ForEachAsync(
            chunk,
            new ParallelOptions { MaxDegreeOfParallelism = ReadParallelism, CancellationToken = cancellationToken },
            (subject, _) =>
            {
               var (document, noDocument) = ReadDocument(subject);
               if (document is null)
               {
                  decided.Add(new ChangeCheckOutcome(subject, noDocument
                     ?? new ChangeCheckResult(ChangeCheckStatus.NotCheckable, false,
                        "The workspace file is not a data document")));
                  return ValueTask.CompletedTask;
               }

               var local = ChangeCheck.WithoutTheDatabase(document, vendor, fingerprint);
               if (local is not null)
               {
                  decided.Add(new ChangeCheckOutcome(subject, local));
                  return ValueTask.CompletedTask;
               }

               var stored = document.Checksum;
               if (stored is null || stored.Data is null)
               {
                  // WithoutTheDatabase returns null only when this does not hold.
                  decided.Add(new ChangeCheckOutcome(subject, new ChangeCheckResult(
                     ChangeCheckStatus.ReExtract, false,
                     "No checksum recorded. " + ChangeCheck.UpdateChecksumRemedy)));
                  return ValueTask.CompletedTask;
               }

               comparable.Add((subject, stored));
               return ValueTask.CompletedTask;
            });

         if (!decided.IsEmpty)
         {
            await onBatch([.. decided]);
         }

         // Bags keep no order, which is why outcomes arrive in no particular order.
         toCompare.AddRange(comparable);
      }
      // Returns when every subject was decided locally; no connection is opened.
      if (toCompare.Count == 0)
      {
         return;
      }

      if (script is null)
      {
         var none = new ChangeCheckResult(ChangeCheckStatus.NotCheckable, false,
            $"No {vendor} scripter for template '{template.Name}'");
         await onBatch([.. toCompare.Select(pair => new ChangeCheckOutcome(pair.Subject, none))]);
         return;
      }

      // Once a batch's components fail alike, the message is kept here and the batches still
      // pending are not asked.
      var templateFailure = new StrongBox<string?>();
      await Parallel.ForEachAsync(
         toCompare.Chunk(BatchSize),
         new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = cancellationToken },
         async (batch, token) =>
         {
            // A batch that starts after the template failure is known gets that message without
            // being asked; batches already running finish.
            var known = Volatile.Read(ref templateFailure.Value);
            List<ChangeCheckOutcome> outcomes;
            if (known is not null)
            {
               outcomes = [.. batch.Select(pair =>
                  new ChangeCheckOutcome(pair.Subject, NotComputed(known)))];
            }
            else
            {
               // At most Parallelism batches hold a connection and run their statements at once.
               await _statements.WaitAsync(token);
               try
               {
                  using var connection = session.GetConnection();
                  if (connection.State != System.Data.ConnectionState.Open)
                  {
                     connection.Open();
                  }

                  // Runs synchronously while the semaphore is held; the onBatch callback runs
                  // after release so a slow reporter does not hold a statement slot.
                  outcomes = CheckBatch(script, batch, connection, vendor, templateFailure, token);
               }
               finally
               {
                  _statements.Release();
               }
            }

            await onBatch(outcomes);
         });
   }

   private static string NotComputedReason(string message) =>
      "The database could not compute the checksum: " + message;

   private static ChangeCheckResult NotComputed(string message) =>
      new(ChangeCheckStatus.NotCheckable, false, NotComputedReason(message));

   // One batch; a batch that fails as a whole is checked one component at a time, so the
   // failures are told apart from the comparisons that worked.
   private List<ChangeCheckOutcome> CheckBatch(
      IScript script, (ChangeCheckSubject Subject, DataDocumentChecksum Stored)[] batch,
      System.Data.IDbConnection connection,
      DatabaseVendor vendor, StrongBox<string?> templateFailure, CancellationToken cancellationToken)
   {
      var outcomes = new List<ChangeCheckOutcome>(batch.Length);
      IReadOnlyList<DataDocumentChecksum>? live;
      try
      {
         live = script.CaptureChecksums(
            batch.Select(pair => pair.Subject.Component).ToList<ISqlComponent>(), connection, cancellationToken);
      }
      catch (OperationCanceledException)
      {
         // Cancellation passes through untouched instead of being reported as a failed checksum.
         throw;
      }
      catch (Exception ex)
      {
         // A provider may throw its own exception when cancelled; that is turned into cancellation
         // so it is not retried one at a time.
         if (cancellationToken.IsCancellationRequested)
         {
            throw new OperationCanceledException(cancellationToken);
         }

         // A single component that fails is only reported; recursion stops here.
         if (batch.Length == 1)
         {
            Log.LogWarning(ex, "Check for changes: the database could not compute the checksum of {Component}",
               batch[0].Subject.Component.Id);
            outcomes.Add(new ChangeCheckOutcome(batch[0].Subject, NotComputed(ex.Message)));
            return outcomes;
         }

         Log.LogWarning(ex,
            "Check for changes: a batch of {Count} components failed; checking them one at a time",
            batch.Length);
         var reason = NotComputedReason(ex.Message);
         var consecutive = 0;
         for (var index = 0; index < batch.Length; index++)
         {
            cancellationToken.ThrowIfCancellationRequested();

            // Once the first components alone fail as the batch did, the rest of the batch is not
            // asked, and the flag stops the template's batches still pending.
            if (consecutive == AlikeFailures)
            {
               Volatile.Write(ref templateFailure.Value, ex.Message);
               Log.LogWarning("Check for changes: the batch and {Count} of its components alone failed alike; the template's other components are not asked", AlikeFailures);
               outcomes.AddRange(batch[index..].Select(pair =>
                  new ChangeCheckOutcome(pair.Subject, NotComputed(ex.Message))));
               break;
            }

            // A failed statement may have left the connection broken; it is reopened before the
            // next component.
            if (connection.State != System.Data.ConnectionState.Open)
            {
               connection.Close();
               connection.Open();
            }

            var single = CheckBatch(script, [batch[index]], connection, vendor, templateFailure, cancellationToken);
            outcomes.AddRange(single);
            // A run counts only from the first component: any single result that differs sets -1,
            // which stays negative, so a later run of like failures never sets the flag.
            consecutive = consecutive >= 0 && single is [{ Result.Reason: var singleReason }] && singleReason == reason
               ? consecutive + 1
               : -1;
         }

         return outcomes;
      }

      for (var index = 0; index < batch.Length; index++)
      {
         // A null list means this vendor has no checksum statement; a list shorter than the batch
         // reports the missing ones as returning no checksum.
         var result = live is null
            ? new ChangeCheckResult(ChangeCheckStatus.NotCheckable, false,
               $"Check for changes is not available for {vendor} databases")
            : ChangeCheck.Compare(batch[index].Stored, index < live.Count ? live[index] : null);
         outcomes.Add(new ChangeCheckOutcome(batch[index].Subject, result));
      }

      return outcomes;
   }

   // A document that cannot be read, or a file that is not one, is decided here without the
   // database.
   private static (DataDocument? Document, ChangeCheckResult? Decided) ReadDocument(ChangeCheckSubject subject)
   {
      try
      {
         // A file that reads as null is not a data document; an exception means it is one that
         // could not be read.
         var document = DataDocumentArtifact.Read(subject.DocumentPath);
         return document is null
            ? (null, new ChangeCheckResult(ChangeCheckStatus.NotCheckable, false,
               "The workspace file is not a data document"))
            : (document, null);
      }
      catch (Exception ex)
      {
         Log.LogWarning(ex, "Check for changes: the document {Path} could not be read", subject.DocumentPath);
         return (null, new ChangeCheckResult(ChangeCheckStatus.NotCheckable, false,
            "The workspace document could not be read: " + ex.Message));
      }
   }

   /// <summary>
   /// A scripter lookup that throws is treated like a missing scripter, so the comparable subjects
   /// are reported as not checkable instead of failing the run.
   /// </summary>
   private IScript? ScriptFor(IDatabaseSession session, IEldeTiaTemplate template)
   {
      try
      {
         return _scriptService.GetScript(session, template);
      }
      catch (Exception ex)
      {
         Log.LogWarning(ex, "Check for changes: no scripter for template '{Template}'", template.Name);
         return null;
      }
   }
}
