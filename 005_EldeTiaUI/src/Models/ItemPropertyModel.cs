using Catel.Data;

namespace EldeTia.UI.Models;

/// <summary>
/// Key/value pair with change notification, used for item properties.
/// </summary>
public class ItemPropertyModel : ModelBase
{
    /// <summary>
    /// Register the Key property so it is known in the class.
    /// </summary>
    public static readonly PropertyData KeyProperty = RegisterProperty(nameof(Key), typeof(string));

    /// <summary>
    /// Gets or sets the property value.
    /// </summary>
    public string Key
    {
        get { return GetValue<string>(KeyProperty); }
        set { SetValue(KeyProperty, value); }
    }

    /// <summary>
    /// Register the Value property so it is known in the class.
    /// </summary>
    public static readonly PropertyData ValueProperty = RegisterProperty(nameof(Value), typeof(string));

    /// <summary>
    /// Gets or sets the property value.
    /// </summary>
    public string Value
    {
        get { return GetValue<string>(ValueProperty); }
        set { SetValue(ValueProperty, value); }
    }

    public ItemPropertyModel(string key, string value)
    {
        Key = key;
        Value = value;
    }
}
