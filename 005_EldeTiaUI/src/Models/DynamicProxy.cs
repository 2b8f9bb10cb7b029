/*
 * Wraps an object of type T so that WPF bindings and dynamic code can read and write its
 * properties by name, while also tracking change status, undo history and validation errors. A
 * read looks first at T's public properties, then at the wrapper's own properties, and finally at
 * a concurrent dictionary that holds names neither type declares. SetMember passes the old value
 * to an attached undo collection before it writes, then clears errors for the name and for the
 * empty key, and raises PropertyChanged. IsDirty, IsPersisted and IsDeleted together derive
 * ItemStatus. Errors live in a dictionary that is created on first use, keyed by property name
 * with the empty key for object-level messages, and most changes to it are routed through the WPF
 * dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using EldeTia.UI.Interfaces;
using EldeTia.UI.Rules;

namespace EldeTia.UI.Models;

public class DynamicProxy<T> : DynamicObject, INotifyPropertyChanged, IUndoRedoItem<DynamicProxy<T>>, IClearDataErrors<DynamicProxy<T>>, INotifyDataErrorInfo
{
    /// <summary>
    /// Starts as Unchanged, which matches _isPersisted defaulting to true and the other flags
    /// defaulting to false.
    /// </summary>
    private ItemStatus _itemStatus = ItemStatus.Unchanged;
    /// <summary>
    /// Holds values for names that the proxied type does not declare, so dynamic code can attach
    /// extra fields to an item.
    /// </summary>
    private ConcurrentDictionary<string, object> _unsupportedProxyPropertyDictionary = new ConcurrentDictionary<string, object>();

    #region Properties
    public ItemStatus ItemStatus
    {
        get => _itemStatus;
        // Only ItemStatusString is announced here, which refreshes bindings to the status text
        // whenever a flag setter recomputes the status.
        set
        {
            _itemStatus = value;
            RaisePropertyChanged(nameof(ItemStatusString));
        }
    }
    public string ItemStatusString
    {
        get => ItemStatus.ToString();
    }
    public ConcurrentDictionary<string, object> UnsupportedProxyPropertyDictionary => _unsupportedProxyPropertyDictionary;
    #endregion
    #region INotifyPropertyChanged implementation
    private void OnPropertyChanged(string propertyName)
    {
        var handler = PropertyChanged;
        handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public IUndoRedoCollection<DynamicProxy<T>> UndoRedoCollection
    {
        get => _undoRedoCollection;
        set => _undoRedoCollection = value;
    }

    #region Methods

    public void RaisePropertyChanged(string propertyName)
    {
        OnPropertyChanged( propertyName );
    }

    
    /// <summary>
    /// Returns default(TType) when the value is null or of another type; for example,
    /// GetProperty&lt;int&gt;("Age") on a stored string yields 0.
    /// </summary>
    public TType GetProperty<TType>(string propertyName)
    {
        var result = GetProperty(propertyName);

        if( result is TType value )
        {
            return value;
        }
        return default;
    }

    /// <summary>
    /// GetPropertyInfo reads the runtime type of the proxied object, so ProxiedObject must be set
    /// before any lookup.
    /// </summary>
    public object GetProperty(string propertyName)
    {
        var propInfo = GetPropertyInfo(propertyName);
        if( propInfo == null )
        {
            // Wrapper members such as IsDirty or ItemStatus are found here only when T has no
            // property of the same name, because T's property wins.
            propInfo = GetType().GetProperties().FirstOrDefault(propertyInfo => propertyInfo.Name == propertyName);
            if( propInfo != null )
            {
                return propInfo.GetValue(this, null);
            }
            // TryGetValue leaves null for a name that was never stored, so unknown names read as
            // null instead of failing.
            _unsupportedProxyPropertyDictionary.TryGetValue(propertyName, out var objectValue);
            return objectValue;
        }
        return propInfo.GetValue(ProxiedObject, null);
    }

    /// <summary>
    /// Unlike SetMember, this writes even when the value is unchanged, records nothing for undo,
    /// and can also reach the wrapper's own properties.
    /// </summary>
    public void SetProperty(string propertyName, object value)
    {
        var propInfo = GetPropertyInfo(propertyName);
        if( propInfo == null)
        {
            propInfo = GetType().GetProperties().FirstOrDefault(propertyInfo => propertyInfo.Name == propertyName);
            if( propInfo != null )
            {
                propInfo.SetValue(this, value, null);
            }
            else
            {
                _unsupportedProxyPropertyDictionary.AddOrUpdate(propertyName, value, (oldKey, oldvalue) => value);
            }
        }
        else
        {
            propInfo.SetValue(ProxiedObject, value, null);
        }
        // Both the property's messages and the object-level messages under the empty key are
        // emptied, so neither shows until rules run again.
        ClearErrors(propertyName);
        ClearErrors(string.Empty);
        RaisePropertyChanged(propertyName);
    }
    #endregion
    #endregion
    #region Constructors
    public DynamicProxy()
    {
    }

    public DynamicProxy(T proxiedObject)
    {
        ProxiedObject = proxiedObject;
    }
    #endregion
    #region Member Variables
    private IUndoRedoCollection<DynamicProxy<T>> _undoRedoCollection;
    private bool _isDirty;
    private bool _isDeleted;
    private bool _isPersisted = true;
    private T _proxy;
    #endregion
    #region Public Properties
    /// <summary>
    /// Status is recomputed only for persisted, undeleted items, so Inserted and Deleted survive a
    /// change to the dirty flag; no PropertyChanged is raised for IsDirty itself.
    /// </summary>
    public bool IsDirty
    {
        get
        {
            return _isDirty;
        }
        set
        {
            _isDirty = value;
            if( _isPersisted && !_isDeleted )
            {
                if(_isDirty)
                {
                    ItemStatus = ItemStatus.Modified;
                }
                else
                {
                    ItemStatus = ItemStatus.Unchanged;
                }
            }
        }
    }
    /// <summary>
    /// Clearing this flag forces Inserted regardless of the dirty or deleted flags; setting it
    /// picks Modified or Unchanged from _isDirty alone.
    /// </summary>
    public bool IsPersisted
    {
        get
        {
            return _isPersisted;
        }
        set
        {
            _isPersisted = value;
            if( !_isPersisted )
            {
                ItemStatus = ItemStatus.Inserted;
            }
            else if(_isDirty )
            {
                ItemStatus = ItemStatus.Modified;
            }
            else
            {
                ItemStatus = ItemStatus.Unchanged;
            }
            RaisePropertyChanged(nameof(IsPersisted));
        }
    }

    /// <summary>
    /// The early return skips recomputing status and notifying when the value does not change. An
    /// unpersisted item that gets deleted matches neither of the first two branches, so it ends up
    /// Modified or Unchanged depending on _isDirty.
    /// </summary>
    public bool IsDeleted
    {
        get
        {
            return _isDeleted;
        }
        set
        {
            if( _isDeleted == value )
            {
                return ;
            }
            _isDeleted = value;
            if( _isPersisted && _isDeleted )
            {
                ItemStatus = ItemStatus.Deleted;
            }
            else if( !_isPersisted && !_isDeleted )
            {
                ItemStatus = ItemStatus.Inserted;
            }
            else if(_isDirty )
            {
                ItemStatus = ItemStatus.Modified;
            }
            else
            {
                ItemStatus = ItemStatus.Unchanged;
            }
            RaisePropertyChanged( nameof( IsDeleted ) );
        }
    }

    public T ProxiedObject
    {
        get
        {
            return _proxy;
        }
        set
        {
            _proxy = value;
        }
    }
    #endregion
    #region Methods
    public PropertyInfo GetPropertyInfo(string propertyName)
    {
        // Scans every public property of the runtime type on each call and matches names
        // case-sensitively, so properties of a subclass of T are found too.
        return _proxy.GetType().GetProperties().FirstOrDefault(propertyInfo => propertyInfo.Name == propertyName);
    }
    /// <summary>
    /// The guards mean that 5 to 5 does nothing, null to null does nothing, and 5 to null or null
    /// to 5 applies the change. The old value goes to the undo collection before the write.
    /// </summary>
    public void SetMember(string propertyName, object value)
    {
        var oldValue = GetProperty( propertyName );
        if( oldValue == null || !oldValue.Equals(value) )
        {
            if( oldValue != null || value != null )
            {
                if(_undoRedoCollection != null )
                {
                    _undoRedoCollection.ApplyChange(this, propertyName, oldValue);
                }
                // Only T's properties are checked here, so any name that T lacks is stored in the
                // dictionary, even if the wrapper declares it.
                var propInfo = GetPropertyInfo(propertyName);
                if( propInfo == null)
                {
                    _unsupportedProxyPropertyDictionary.AddOrUpdate(propertyName, value, (oldKey, oldvalue) => value);
                }
                else
                {
                    propInfo.SetValue(_proxy, value, null);
                }
                ClearErrors(propertyName);
                ClearErrors(string.Empty);
                RaisePropertyChanged(propertyName);
            }
        }
    }

    /// <summary>
    /// The INotifyPropertyChanged check comes first, so a cast to that interface yields the wrapper
    /// even when T implements it. Any type the wrapped object's runtime type can be assigned to
    /// yields the wrapped object itself.
    /// </summary>
    public override bool TryConvert(ConvertBinder binder, out object result)
    {
        bool returnValue;
        if(binder.Type == typeof( INotifyPropertyChanged ) )
        {
            result = this;
            returnValue = true;
        }
        else if( ProxiedObject != null && binder.Type.IsAssignableFrom(ProxiedObject.GetType()))
        {
            result = ProxiedObject;
            returnValue = true;
        }
        else
        {
            returnValue = base.TryConvert( binder, out result );
        }
        return returnValue;
    }

    /// <summary>
    /// Always returns true, so reading an unknown member on a dynamic proxy gives null and does not
    /// throw a binder exception.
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
    #region INotifyDataErrorInfo implementation

    /// <summary>
    /// Private backing event that the explicit INotifyDataErrorInfo.ErrorsChanged accessors below
    /// forward to.
    /// </summary>
    event System.EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

    event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged
    {
        add
        {
            this.ErrorsChanged += value;
        }

        remove
        {
            this.ErrorsChanged -= value;
        }
    }

    public IEnumerable GetErrors()
    {
        return GetErrors( null );
    }
    /// <summary>
    /// A null or empty name returns every message under all keys, including object-level ones. Each
    /// call builds a new list, so callers cannot change the stored lists.
    /// </summary>
    public IEnumerable GetErrors(string propertyName)
    {
        InitializeErrors();
        var returnValue = new List<object>();
        if( string.IsNullOrEmpty( propertyName ) )
        {
            foreach( var key in _errors )
            {
                foreach(var error in key.Value )
                {
                    returnValue.Add(error);
                }
            }
            return returnValue;
        }
        if( _errors.ContainsKey( propertyName ))
        {
            foreach( var error in _errors[propertyName])
            {
                returnValue.Add(error);
            }
        }
        return returnValue;
    }

    private Dictionary<string, List<object>> _errors;

    public virtual bool HasErrors
    {
        get
        {
            InitializeErrors();
            // Cleared lists stay in the dictionary with zero entries, so the presence of a key
            // alone does not mean there are errors.
            return _errors.Values.Where(e => e.Count > 0).Count() > 0;
        }
    }

    protected virtual void OnErrorsChanged([CallerMemberName] string propertyName = null)
    {
        var handler = ErrorsChanged;
        handler?.Invoke( this, new DataErrorsChangedEventArgs( propertyName ) );
    }

    private void InitializeErrors()
    {
        if( _errors == null )
        {
            _errors = new Dictionary<string, List<object>>();
        }
    }
    /// <summary>
    /// Needs Application.Current. Calls made off the UI thread are queued at Background priority,
    /// so the errors may still be visible right after this returns. The key is kept with an empty
    /// list.
    /// </summary>
    public void ClearErrors(string propertyName)
    {
        InitializeErrors();
        if( Application.Current.Dispatcher.CheckAccess())
        {
            if( _errors.ContainsKey( propertyName ))
            {
                _errors[propertyName].Clear();
                this.OnErrorsChanged(propertyName);
            }
        }
        else
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action( () => 
            {
                if( _errors.ContainsKey( propertyName ))
                {
                    _errors[propertyName].Clear();
                    this.OnErrorsChanged(propertyName);
                }
            }));
        }
    }

    /// <summary>
    /// The inner calls only empty lists and never add or remove keys, so enumerating Keys here
    /// leaves the dictionary unchanged.
    /// </summary>
    public void ClearErrors()
    {
        InitializeErrors();
        if( Application.Current.Dispatcher.CheckAccess())
        {
            foreach( var key in _errors.Keys )
            {
                ClearErrors( key );
            }
            ClearErrors( string.Empty );
        }
        else
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action( () => {
                foreach( var key in _errors.Keys )
                {
                    ClearErrors( key );
                }
                ClearErrors( string.Empty );
            }));
        }
    }

    public void AddErrorMessage(string message)
    {
        AddErrorMessage( string.Empty, message );
    }
    /// <summary>
    /// Replaces any earlier messages under this key with the single new message, so each key holds
    /// at most one message added this way.
    /// </summary>
    public void AddErrorMessage(string property, string message)
    {
        InitializeErrors();
        if( Application.Current.Dispatcher.CheckAccess())
        {
            if( _errors.ContainsKey( property ))
            {
                _errors[property].Clear();
            }
            else
            {
                _errors[property] = new List<object>();
            }
            _errors[property].Add( message );
            OnErrorsChanged(property);
        }
        else
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action( () => {
                if( _errors.ContainsKey( property ))
                {
                    _errors[property].Clear();
                }
                else
                {
                    _errors[property] = new List<object>();
                }
                _errors[property].Add( message );
                OnErrorsChanged(property);
            }));
        }
    }

    /// <summary>
    /// Merges another proxy's errors into this one and skips messages already present according to
    /// Equals. ErrorsChanged is raised for every source key, even when nothing new was added.
    /// </summary>
    public void CopyErrors(DynamicProxy<T> proxy)
    {
        // HasErrors creates the source's dictionary if it is missing, so proxy._errors is not null
        // in the loop below.
        if( !proxy.HasErrors )
        {
            return ;
        }

        InitializeErrors();
        foreach(var kvp in proxy._errors )
        {
            var copyingValue = kvp.Value;
            if(!_errors.ContainsKey(kvp.Key))
            {
                _errors.Add(kvp.Key, new List<object>());
            }
            var value = _errors[kvp.Key];
            foreach(var val in copyingValue )
            {
                if( !value.Contains( val ))
                {
                    value.Add(val);
                }
            }
            OnErrorsChanged( kvp.Key );
        }
    }

    /// <summary>
    /// A non-empty rule result replaces the messages for this key. An empty result removes the key
    /// entirely, unlike ClearErrors, which keeps an empty list. ErrorsChanged fires only if a key
    /// was written or removed.
    /// </summary>
    public void ApplyRules(string propertyName, RulesCollection<DynamicProxy<T>> rules)
    {
        InitializeErrors();
        var ruleResults = rules.Apply(this, propertyName).ToList();
        if(ruleResults.Count > 0 )
        {
            if( _errors.ContainsKey( propertyName ))
            {
                _errors[propertyName].Clear();
            }
            else
            {
                _errors[propertyName] = new List<object>();
            }
            _errors[propertyName].AddRange( ruleResults );
            OnErrorsChanged( propertyName );
        }
        else
        {
            if(_errors.ContainsKey( propertyName ))
            {
                _errors.Remove(propertyName);
                OnErrorsChanged( propertyName );
            }
        }    
    }

    /// <summary>
    /// Validates each public property of the wrapped object's runtime type; names held only in the
    /// dictionary and the object-level key are not passed to the rules here.
    /// </summary>
    public void ApplyRules(RulesCollection<DynamicProxy<T>> rules)
    {
        foreach(var propInfo in _proxy.GetType().GetProperties())
        {
            ApplyRules(propInfo.Name, rules);
        }    
    }
    #endregion
}
