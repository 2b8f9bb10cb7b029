/*
 * Holds the open database sessions, keyed by connection name, and tracks which one is current. Add
 * and Remove change a DynamicData source cache. Changes to the cache are marshalled to the
 * synchronization context captured when the constructor runs, then bound to the read-only
 * DatabaseSessions collection. Setting CurrentDatabaseSession raises PropertyChanged, and the
 * constructor's handler turns that into a DatabaseConnectionEvent published on the calling thread.
 * Dispose ends the binding subscription and disposes the cache.
 */
using EldeTia.Client.Events;
using EldeTia.Common.Extensions;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Threading;

namespace EldeTia.Client.Contracts.Models;

public class DatabaseSessionModel : ReactiveObject
{
    private readonly IDisposable _cleanUp;

    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly ReadOnlyObservableCollection<IDatabaseSession> _databaseSessions;
    /// <summary>
    /// Keyed by ConnectionName, so adding a session whose name is already present replaces the
    /// earlier entry instead of duplicating it.
    /// </summary>
    private readonly SourceCache<IDatabaseSession, string> _sourceCache = new(x => x.ConnectionName);
    private IDatabaseSession _databaseSession;

    public ReadOnlyObservableCollection<IDatabaseSession> DatabaseSessions => _databaseSessions;

    public IDatabaseSession CurrentDatabaseSession
    {
        get => _databaseSession;
        set => this.RaiseAndSetIfChanged(ref _databaseSession, value);
    }


    public DatabaseSessionModel(IEventAggregatorService eventAggregatorService)
    {
        _eventAggregatorService = eventAggregatorService;

        // When the current session becomes null, the published event carries empty name and
        // summary and IsConnected false.
        PropertyChanged += (sender, args) =>
        {
            if (args.PropertyName == nameof(CurrentDatabaseSession))
            {
                _eventAggregatorService.PublishOnCurrentThread(new DatabaseConnectionEvent
                {
                    ConnectionName = _databaseSession?.ConnectionName ?? string.Empty,
                    ConnectionSummary = _databaseSession?.ConnectionSummary ?? string.Empty,
                    IsConnected = _databaseSession != null
                });
            }
        };

        // DisposeMany disposes each session that implements IDisposable when it is removed from or
        // replaced in the cache.
        _cleanUp = _sourceCache.Connect()
            .ObserveOn(SynchronizationContext.Current)
            .Bind(out _databaseSessions)
            .DisposeMany()
            .Subscribe();
    }

    public void Add(IDatabaseSession databaseSession)
    {
        _sourceCache.AddOrUpdate(databaseSession);
    }

    public void Remove(IDatabaseSession databaseSession)
    {
        _sourceCache.Remove(databaseSession);

        // The name filter excludes the removed session even if the bound collection, which is
        // updated through the synchronization context, still lists it. When no other session
        // remains, the current session becomes null and a disconnected event is published.
        CurrentDatabaseSession = DatabaseSessions.LastOrDefault(x => x.ConnectionName != databaseSession.ConnectionName);
    }

    public void Dispose()
    {
        _cleanUp?.Dispose();
        _sourceCache?.Dispose();
    }
}
