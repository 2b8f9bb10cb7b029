using Avalonia.Data;
using EldeTia.Client.Contracts.Models;
using System.ComponentModel;

namespace EldeTia.Client.Contracts.Bindings;

/// <summary>
/// Avalonia binding wrapper for DynamicProxy properties.
/// Provides seamless XAML integration with the dynamic property system.
/// </summary>
public class DynamicProxyBinding<T> : Binding where T : class
{
	public DynamicProxyBinding(DynamicProxy<T> proxy, string propertyName, BindingMode mode = BindingMode.TwoWay)
	{
		Source = new DynamicProxyBindingSource(proxy, propertyName);
		// Avalonia reads and writes through the bridge's Value property, so every update passes
		// through the proxy by property name.
		Path = nameof(DynamicProxyBindingSource.Value);
		Mode = mode;
	}

	/// <summary>
	/// Binding source that bridges DynamicProxy to Avalonia's binding system.
	/// </summary>
	internal sealed class DynamicProxyBindingSource : INotifyPropertyChanged
	{
		/// <summary>
		/// Held weakly so the binding never keeps the proxy alive. Once the proxy is collected,
		/// reads return null and writes are ignored.
		/// </summary>
		private readonly WeakReference<DynamicProxy<T>> _proxyRef;
		private readonly string _propertyName;

		public DynamicProxyBindingSource(DynamicProxy<T> proxy, string propertyName)
		{
			_proxyRef = new WeakReference<DynamicProxy<T>>(proxy);
			_propertyName = propertyName;

			// Subscribe to proxy property changes with weak event pattern
			WeakPropertyChangedHandler.Subscribe(proxy, this);
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		public object? Value
		{
			get
			{
				if (_proxyRef.TryGetTarget(out var proxy))
				{
					return proxy.GetProperty<object>(_propertyName);
				}

				return null;
			}
			set
			{
				if (_proxyRef.TryGetTarget(out var proxy))
				{
					var currentValue = proxy.GetProperty<object>(_propertyName);

					// != on object compares references, so equal boxed values such as two
					// identical ints still count as a change and get written.
					if (currentValue != value)
					{
						proxy.SetProperty(_propertyName, value);
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
					}
				}
			}
		}

		/// <summary>
		/// Handle property changes from the proxy and notify Avalonia.
		/// </summary>
		internal void OnProxyPropertyChanged(string changedPropertyName)
		{
			// A null or empty property name means every property may have changed, so the value is
			// refreshed.
			if (changedPropertyName == _propertyName || string.IsNullOrEmpty(changedPropertyName))
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
			}
		}
	}

	/// <summary>
	/// Weak event handler to prevent memory leaks.
	/// </summary>
	private sealed class WeakPropertyChangedHandler
	{
		private readonly WeakReference<DynamicProxyBindingSource> _sourceRef;

		private WeakPropertyChangedHandler(DynamicProxyBindingSource source)
		{
			_sourceRef = new WeakReference<DynamicProxyBindingSource>(source);
		}

		public static void Subscribe(DynamicProxy<T> proxy, DynamicProxyBindingSource source)
		{
			var handler = new WeakPropertyChangedHandler(source);
			// The proxy's event keeps only the handler alive, and the handler refers to the source
			// weakly. The handler is removed only on the first event after the source is
			// collected.
			proxy.PropertyChanged += handler.OnPropertyChanged;
		}

		private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (_sourceRef.TryGetTarget(out var source))
			{
				// A null name goes through unchanged and is treated as "all properties" by the
				// check it reaches.
				source.OnProxyPropertyChanged(e.PropertyName!);
			}
			else
			{
				// Source has been garbage collected, unsubscribe
				if (sender is DynamicProxy<T> proxy)
				{
					proxy.PropertyChanged -= OnPropertyChanged;
				}
			}
		}
	}
}
