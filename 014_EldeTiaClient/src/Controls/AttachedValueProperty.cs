/*
 * Defines an attached string property, "Value", that any AvaloniaObject can carry, with static get
 * and set helpers. It defaults to an empty string and binds two-way unless a binding states
 * otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Styling;


namespace EldeTia.Client.Controls;

public static class AttachedValueProperty
{
    public static readonly AttachedProperty<string> ValueProperty =
        AvaloniaProperty.RegisterAttached<AvaloniaObject, string>(
            "Value",
            typeof( string ),
            string.Empty,
            defaultBindingMode: BindingMode.TwoWay );

    public static string GetValue( AvaloniaObject element )
    {
        return element.GetValue( ValueProperty );
    }

    public static void SetValue( AvaloniaObject element, string value )
    {
        element.SetValue( ValueProperty, value );
    }
}
