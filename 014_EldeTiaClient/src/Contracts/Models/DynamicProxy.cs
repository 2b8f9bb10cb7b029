/*
 * Wraps an object of type T so that it can be read and written dynamically by property name, while
 * tracking row status, undo history and validation errors. Dynamic member access is routed through
 * TryGetMember and TrySetMember to GetProperty and SetMember. These look a name up on the wrapped
 * object first, and store names it lacks in a side dictionary; GetProperty and SetProperty also
 * check the proxy's own properties in between. IsDirty, IsPersisted and IsDeleted together derive
 * ItemStatus. Errors are kept per property name, with the empty string as the object-level key,
 * and are exposed through INotifyDataErrorInfo.
 */
using EldeTia.Client.Contracts.Interfaces;
using EldeTia.Client.Rules;
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Dynamic;
using System.Reflection;
using System.Runtime.CompilerServices;
using ItemStatus = EldeTia.Client.Contracts.Models.ItemStatus;

namespace EldeTia.Client.Contracts.Models;

public class DynamicProxy<T> : DynamicObject, INotifyPropertyChanged,
                        IUndoRedoItem<DynamicProxy<T>>, 
                        IClearDataErrors<DynamicProxy<T>>, INotifyDataErrorInfo    
{
    #region properties

    private ItemStatus _itemStatus = ItemStatus.Unchanged;

    public ItemStatus ItemStatus
    {
        get => _itemStatus;
        set
        {
            _itemStatus = value;

            // Only ItemStatusString is announced; no notification names ItemStatus itself.
            RaisePropertyChanged(nameof(ItemStatusString));
        }
    }

    public string ItemStatusString
    {
        get => ItemStatus.ToString();
    }

    /// <summary>
    /// Holds values for names that are not properties of the wrapped object. A null value removes
    /// the key instead of storing it, so a missing name reads back as null.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _unsupportedProxyPropertyDictionary = new ();

    public ConcurrentDictionary<string, object?> UnsupportedProxyPropertyDictionary => _unsupportedProxyPropertyDictionary;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Increments the batch-update depth counter. While depth > 0, PropertyChanged events are suppressed.
    /// </summary>
    public void BeginUpdate()
    {
        System.Threading.Interlocked.Increment(ref _updateDepth);
    }

    /// <summary>
    /// Decrements the batch-update depth counter.
    /// When the counter reaches zero a single aggregate PropertyChanged is fired.
    /// </summary>
    public void EndUpdate()
    {
        // Example: two nested BeginUpdate calls make the depth 2. The first EndUpdate leaves 1 and
        // stays silent; the second reaches 0 and raises one PropertyChanged with an empty name,
        // which tells listeners that every property may have changed. The reset to 0 keeps an
        // extra EndUpdate from leaving the counter negative.
        if (System.Threading.Interlocked.Decrement(ref _updateDepth) <= 0)
        {
            _updateDepth = 0;

            // The notification is raised directly on the Avalonia UI thread and posted to it from
            // any other thread.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                OnPropertyChanged(string.Empty);
            }
            else
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => { OnPropertyChanged(string.Empty); });
            }
        }
    }

    private void OnPropertyChanged(string propertyName)
    {
        // Every notification is dropped while a batch is open, including those from SetMember and
        // ItemStatus; only the final empty-name event from EndUpdate reports them.
        if (_updateDepth > 0) return; // suppress during batch

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private IUndoRedoCollection<DynamicProxy<T>?>? _undoRedoCollection;

    public IUndoRedoCollection<DynamicProxy<T>?>? UndoRedoCollection
    {
        get => _undoRedoCollection;
        set => _undoRedoCollection = value;
    }

    public void RaisePropertyChanged(string? propertyName)
    {
        OnPropertyChanged(propertyName);
    }

    public TType GetProperty<TType>(string propertyName)
    {
        var returnValue = GetProperty(propertyName);

        // Returns default(TType) when the value is null or of another type; for example,
        // GetProperty<int> on a stored string gives 0.
        if (returnValue is TType result)
        {
            return result;
        }

        return default;
    }

    /// <summary>
    /// Returns null for a name found nowhere. It throws InvalidOperationException through
    /// GetPropertyInfo when no wrapped object is set.
    /// </summary>
    public object GetProperty(string propertyName)
    {
        var propertyInfo = GetPropertyInfo(propertyName);

        if (propertyInfo == null)
        {
            // Falls back to the public properties of the proxy itself, such as IsDirty or
            // ItemStatus.
            propertyInfo = GetType()
                .GetProperties()
                .FirstOrDefault(propertyInfo => propertyInfo.Name == propertyName);

            if (propertyInfo != null)
            {
                return propertyInfo.GetValue(this, null);
            }

            _unsupportedProxyPropertyDictionary.TryGetValue(propertyName, out var returnValue);

            return returnValue;
        }

        return propertyInfo.GetValue(ProxiedObject, null);
    }

    /// <summary>
    /// Uses the same lookup order as GetProperty. Unlike SetMember, it also writes the proxy's own
    /// properties, records no undo entry and writes even when the value is unchanged.
    /// </summary>
    public void SetProperty(string propertyName, object? value)
    {
        var propertyInfo = GetPropertyInfo(propertyName);

        if (propertyInfo == null)
        {
            propertyInfo = GetType()
                .GetProperties()
                .FirstOrDefault(propertyInfo => propertyInfo.Name == propertyName);

            if (propertyInfo != null)
            {
                propertyInfo.SetValue(this, value);
            }
            else
            {
                if (value != null)
                {
                    _unsupportedProxyPropertyDictionary.AddOrUpdate(propertyName, value, (_, _) => value);
                }
                else
                {
                    _unsupportedProxyPropertyDictionary.TryRemove(propertyName, out _);
                }
            }
        }
        else
        {
            propertyInfo.SetValue(ProxiedObject, value);
        }
        // Clears both the property's errors and the object-level errors; ErrorsChanged fires only
        // for keys that already exist.
        ClearErrors(propertyName);
        ClearErrors(string.Empty);

        RaisePropertyChanged(propertyName);
    }

    #endregion

    #region Constructor

    private bool _isPersisted = true;

    public DynamicProxy()
    {
    }

    public DynamicProxy(T proxiedObject)
    {
        ProxiedObject = proxiedObject;
    }
     
    /// <summary>
    /// The status follows the dirty flag only for a persisted, undeleted row, so an Inserted or
    /// Deleted status is left alone. No PropertyChanged is raised for IsDirty itself.
    /// </summary>
    public bool IsDirty
    {
        get => _isDirty;
        set
        {
            _isDirty = value;

            if (_isPersisted && !_isDeleted)
            {
                ItemStatus = _isDirty
                    ? ItemStatus.Modified
                    : ItemStatus.Unchanged;
            }
        }
    }

    /// <summary>
    /// Recomputes the status: Inserted when the row is not persisted, otherwise Modified or
    /// Unchanged according to the dirty flag.
    /// </summary>
    public bool IsPersisted
    {
        get => _isPersisted;
        set
        {
            _isPersisted = value;
            
            if (!_isPersisted)
            {
                ItemStatus = ItemStatus.Inserted;
            }
            else if (_isDirty)
            {
                ItemStatus = ItemStatus.Modified;
            }
            else
            {
                ItemStatus = ItemStatus.Unchanged;
            }            
            const string query = nameof(IsPersisted);
            
            RaisePropertyChanged(query);
        }
    }

    public bool IsDeleted
    {
        get => _isDeleted;

        set
        {
            // Assigning the current value returns early, so no status is recomputed and nothing is
            // raised.
            if (_isDeleted == value)
            {
                return;
            }

            _isDeleted = value;

            // Deleting an unpersisted row falls through to Modified or Unchanged, replacing
            // Inserted; restoring it makes it Inserted again.
            if (_isPersisted && _isDeleted)
            {
                ItemStatus = ItemStatus.Deleted;
            }
            else if (!_isPersisted && !_isDeleted)
            {
                ItemStatus = ItemStatus.Inserted;
            }
            else if (_isDirty)
            {
                ItemStatus = ItemStatus.Modified;
            }
            else
            {
                ItemStatus = ItemStatus.Unchanged;
            }
            
            const string query = nameof(IsDeleted);

            RaisePropertyChanged(query);
        }
    }


    private bool _isDirty;
    private bool _isDeleted;
    /// <summary>
    /// Stays null until it is set by the constructor or ProxiedObject; GetPropertyInfo throws until
    /// then.
    /// </summary>
    private T _proxy;

    public T ProxiedObject
    {
        get => _proxy;
        set => _proxy = value;
    }

    #endregion

    #region method implementations

    /// <summary>
    /// Matches a public property of the wrapped object's runtime type by exact, case-sensitive
    /// name, and returns null when there is none.
    /// </summary>
    public PropertyInfo GetPropertyInfo(string propertyName)
    {
        if (_proxy == null)
        {
            throw new InvalidOperationException("ProxiedObject has not been set.");
        }

        return _proxy.GetType()
            .GetProperties()
            .FirstOrDefault(propertyInfo => propertyInfo.Name == propertyName);
    }

    /// <summary>
    /// Does nothing when old and new values are both null or the old value Equals the new one; for
    /// example, setting "a" over "a" adds no undo entry and raises no event. The old value is read
    /// through GetProperty, but the write goes only to the wrapped object or the side dictionary.
    /// </summary>
    public void SetMember(string propertyName, object value)
    {
        var oldValue = GetProperty(propertyName);

        if (oldValue == null && value == null)
        {
        }
        else if (oldValue != null && oldValue.Equals(value))
        {
        }
        else
        {
            if (_undoRedoCollection != null)
            {
                // The old value is recorded before the write so that an undo can restore it.
                _undoRedoCollection.ApplyChange(this, propertyName, oldValue);
            }

            var propertyInfo = GetPropertyInfo(propertyName);

            if (propertyInfo == null)
            {
                if (value != null)
                {
                    _unsupportedProxyPropertyDictionary.AddOrUpdate(propertyName, value, (_, _) => value);
                }
                else
                {
                    _unsupportedProxyPropertyDictionary.TryRemove(propertyName, out _);
                }
            }
            else
            {
                propertyInfo.SetValue(_proxy, value, null);
            }
            ClearErrors(propertyName);
            ClearErrors(string.Empty);

            RaisePropertyChanged(propertyName);
        }
    }

    #endregion

    #region overrides

    /// <summary>
    /// A cast to INotifyPropertyChanged yields the proxy. A cast to any type the wrapped object is
    /// assignable to yields the wrapped object itself. Any other cast is left to the base class.
    /// </summary>
    public override bool TryConvert(ConvertBinder binder, out object result)
    {
        if (binder.Type == typeof(INotifyPropertyChanged))
        {
            result = this;

            return true;
        }

        if (ProxiedObject != null && binder.Type.IsAssignableFrom(ProxiedObject.GetType()))
        {
            result = ProxiedObject;

            return true;
        }

        return base.TryConvert(binder, out result);
    }

    /// <summary>
    /// Always reports success, so reading an unknown name yields null instead of a runtime binder
    /// exception.
    /// </summary>
    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
        result = GetProperty(binder.Name);

        return true;
    }

    public override bool TrySetMember(SetMemberBinder binder, object value)
    {
        SetMember(binder.Name, value);

        return true;
    }

    #endregion

    #region errors

    /// <summary>
    /// Keyed by property name, with the empty string holding object-level errors. It is created
    /// lazily by InitializeErrors, which every error member calls before touching it.
    /// </summary>
    private Dictionary<string, List<object>> _errors;

    private event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// Explicit implementation: outside code subscribes through the interface, and OnErrorsChanged
    /// raises the private event.
    /// </summary>
    event EventHandler<DataErrorsChangedEventArgs>? INotifyDataErrorInfo.ErrorsChanged
    {
        add => ErrorsChanged += value;
        remove => ErrorsChanged -= value;
    }

    public IEnumerable GetErrors()
    {
        return GetErrors(null);
    }

    /// <summary>
    /// A null or empty name returns the errors of every key combined. Each call returns a new list.
    /// </summary>
    public IEnumerable GetErrors(string propertyName)
    {
        InitializeErrors();

        var errors = new List<object>();

        if (string.IsNullOrEmpty(propertyName))
        {
            foreach (var propertyKey in _errors)
            {
                foreach (var error in propertyKey.Value)
                {
                    errors.Add(error);
                }
            }
        }
        else
        {
            if (_errors.ContainsKey(propertyName))
            {
                foreach (var error in _errors[propertyName])
                {
                    errors.Add(error);
                }
            }
        }

        return errors;
    }

    public virtual bool HasErrors
    {
        get
        {
            InitializeErrors();
            
            // Counts only keys with non-empty lists, because ClearErrors empties a list but keeps
            // its key.
            return _errors.Values.Where(e => e.Count > 0).Count() > 0;
        }
    }

    protected virtual void OnErrorsChanged([CallerMemberName] string propertyName = null)
    {
        var handler = ErrorsChanged;
        if (handler != null)
            handler(this, new DataErrorsChangedEventArgs(propertyName));
    }

    private void InitializeErrors()
    {
        if (_errors == null)
        {
            _errors = new Dictionary<string, List<object>>();
        }
    }

    public void ClearErrors(string propertyName)
    {
        InitializeErrors();

        // The key stays with an empty list. ErrorsChanged fires whenever the key exists, even if
        // its list was already empty.
        if (_errors.ContainsKey(propertyName))
        {
            _errors[propertyName].Clear();

            OnErrorsChanged(propertyName);
        }
    }

    public void ClearErrors()
    {
        InitializeErrors();

        // Clearing the lists does not change the dictionary's keys, so enumerating Keys stays
        // valid. The final call raises ErrorsChanged again for the object-level key if it exists.
        foreach (string property in _errors.Keys)
        {
            ClearErrors(property);
        }

        ClearErrors(string.Empty);
    }

    public void AddErrorMessage(string message)
    {
        AddErrorMessage(string.Empty, message);
    }

    /// <summary>
    /// Replaces the property's messages instead of appending to them: adding "A" and then "B" for
    /// the same property leaves only "B".
    /// </summary>
    public void AddErrorMessage(string property, string message)
    {
        InitializeErrors();

        if (_errors.ContainsKey(property))
        {
            _errors[property].Clear();
        }
        else
        {
            _errors[property] = new List<object>();
        }

        _errors[property].Add(message);

        OnErrorsChanged(property);
    }

    public void CopyErrors(DynamicProxy<T> proxy)
    {
        // Returns early when the source has no non-empty list. Otherwise it merges every source
        // key, skipping messages already present by Equals, and raises ErrorsChanged once per key.
        if (!proxy.HasErrors)
        {
            return;
        }

        InitializeErrors();

        foreach (var propertyErrors in proxy._errors)
        {
            var source = propertyErrors.Value;

            if (!_errors.ContainsKey(propertyErrors.Key))
            {
                _errors.Add(propertyErrors.Key, new List<object>());
            }

            var target = _errors[propertyErrors.Key];

            foreach (var message in source)
            {
                if (!target.Contains(message))
                {
                    target.Add(message);
                }
            }

            OnErrorsChanged(propertyErrors.Key);
        }
    }

    /// <summary>
    /// Rule results replace the property's errors. With no results the key is removed entirely,
    /// unlike ClearErrors, which leaves an empty list. ErrorsChanged fires only when errors were
    /// added or a key was removed.
    /// </summary>
    public void ApplyRules(string propertyName, RulesCollection<DynamicProxy<T>> rules)
    {
        InitializeErrors();

        var errors = rules.Apply(this, propertyName).ToList();

        if (errors.Count > 0)
        {
            if (_errors.ContainsKey(propertyName))
            {
                _errors[propertyName].Clear();
            }
            else
            {
                _errors[propertyName] = new List<object>();
            }
            _errors[propertyName].AddRange(errors);

            OnErrorsChanged(propertyName);
        }
        else if (_errors.ContainsKey(propertyName))
        {
            _errors.Remove(propertyName);

            OnErrorsChanged(propertyName);
        }
    }
    
    /// <summary>
    /// Runs the rules for each public property of the wrapped object's runtime type;
    /// side-dictionary names and the object-level key are not checked.
    /// </summary>
    public void ApplyRules(RulesCollection<DynamicProxy<T>> rules)
    {
        if (_proxy == null)
        {
            throw new InvalidOperationException("ProxiedObject has not been set.");
        }

        foreach (var property in _proxy.GetType().GetProperties())
        {
            ApplyRules(property.Name, rules);
        }
    }

    #endregion

    /// <summary>
    /// Nesting depth of BeginUpdate calls; zero means notifications are raised immediately.
    /// </summary>
    private int _updateDepth;
}
