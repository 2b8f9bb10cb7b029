/*
 * Turns a view model into a view. It asks the service provider for an IViewLocatorService,
 * resolves a view type from the view model's runtime type, and has ViewHelper construct that view
 * around the view model. It returns null for a null input, a missing provider or an unresolved
 * type.
 */
using System.Globalization;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;

using EldeTia.Client.Utils;
using System.Runtime.CompilerServices;
using EldeTia.Client.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace EldeTia.Client.Converters
{
    /// <summary>
    /// Converts a viewModel to a view.
    /// </summary>
    public class ViewModelToViewConverter : IValueConverter
    {
        public object? Convert( object? viewModel, Type targetType, object? parameter, CultureInfo culture )
        {
            if( viewModel == null )
                return null;

            // GetRequiredService throws if the service is not registered; the null-conditional
            // only covers a missing provider.
            var viewLocatorService = ServiceLocator.Instance.ServiceProvider?.GetRequiredService<IViewLocatorService>();

            Type? viewType = viewLocatorService?.ResolveView( viewModel.GetType() );
            if( viewType != null )
            {
                // Each conversion builds a new view instance.
                return ViewHelper.ConstructViewWithViewModel( viewType, viewModel );
            }

            return null;
        }

        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            throw new NotImplementedException();
        }
    }
}
