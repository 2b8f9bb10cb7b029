/*
 * Maps CLR types to logical type kinds and back, looking through `Nullable<T>` on the way in.
 * Types with no match fall back to `String`. The two directions are not exact inverses: several
 * integer types map to one kind.
 */
namespace EldeTia.Database.Model;

public static class LogicalTypeMapper
{
    public static LogicalTypeKind KindFromClrType(Type clrType)
    {
        ArgumentNullException.ThrowIfNull(clrType);

        // Unwrapping first lets `int?` map like `int`, to `Integer`.
        var type = Nullable.GetUnderlyingType(clrType) ?? clrType;

        if (type == typeof(string)) return LogicalTypeKind.String;
        if (type == typeof(bool)) return LogicalTypeKind.Boolean;
        // `byte`, `short` and `int` share `Integer`, and `ClrTypeForKind` turns that kind into
        // `int`, so a `short` comes back as `int`.
        if (type == typeof(byte) || type == typeof(short) || type == typeof(int))
            return LogicalTypeKind.Integer;
        if (type == typeof(long)) return LogicalTypeKind.Long;
        if (type == typeof(decimal)) return LogicalTypeKind.Decimal;
        if (type == typeof(double)) return LogicalTypeKind.Double;
        if (type == typeof(float)) return LogicalTypeKind.Single;
        if (type == typeof(DateTime)) return LogicalTypeKind.DateTime;
        if (type == typeof(TimeSpan)) return LogicalTypeKind.Time;
        if (type == typeof(Guid)) return LogicalTypeKind.Guid;
        if (type == typeof(byte[])) return LogicalTypeKind.Binary;

        // Any other type, such as `char` or `object`, is treated as text.
        return LogicalTypeKind.String;
    }

    public static Type ClrTypeForKind(LogicalTypeKind kind)
    {
        return kind switch
        {
            LogicalTypeKind.Integer => typeof(int),
            LogicalTypeKind.Long => typeof(long),
            LogicalTypeKind.Decimal => typeof(decimal),
            LogicalTypeKind.Double => typeof(double),
            LogicalTypeKind.Single => typeof(float),
            LogicalTypeKind.DateTime => typeof(DateTime),
            LogicalTypeKind.Time => typeof(TimeSpan),
            LogicalTypeKind.Boolean => typeof(bool),
            LogicalTypeKind.Binary => typeof(byte[]),
            _ => typeof(string)
        };
    }
}
