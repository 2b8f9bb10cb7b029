namespace EldeTia.Client.Converters;

/// <summary>
/// The name the version-control views use for <see cref="EnumToStringConverter"/>: an enum value by its Description.
/// </summary>
public class EnumDescriptionConverter : EnumToStringConverter;
