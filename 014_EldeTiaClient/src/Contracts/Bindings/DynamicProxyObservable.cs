/*
 * Turns one named property of a DynamicProxy into an observable: each subscriber gets the current
 * value at once, then a fresh read whenever the proxy raises PropertyChanged for it, and disposing
 * the subscription detaches the handler.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using EldeTia.Client.Contracts.Models;

namespace EldeTia.Client.Contracts.Bindings;
public static class DynamicProxyObservable
{
  public static IObservable<TValue> Observe<TModel, TValue>(DynamicProxy<TModel> proxy, string propertyName) where TModel : class
  {
    return Observable.Create<TValue>
    (
      observer =>
      {
        observer.OnNext(proxy.GetProperty<TValue>(propertyName));
        proxy.PropertyChanged += RxPropertyChanged;
        return Disposable.Create(() => proxy.PropertyChanged -= RxPropertyChanged);
        void RxPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
          // A null or empty name means all properties changed, so the value is re-read then too.
          if ((e.PropertyName == propertyName) || string.IsNullOrEmpty(e.PropertyName))
            observer.OnNext(proxy.GetProperty<TValue>(propertyName));
        }
      }
    );
  }
}
