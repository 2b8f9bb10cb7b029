using System.Text.Json.Serialization;

namespace EldeTia.Database.Model
{
    /// <summary>
    /// Type classification for mapping data document <c>&lt;value&gt;</c> content into
    /// the platform's canonical CLI type. <see cref="Xml"/> is the overriding classification:
    /// content parsed as <c>System.Xml.Linq.XElement</c> / <c>XDocument</c> (the CLI's schema
    /// index entry) regardless of the underlying column base type.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum LogicalTypeKind
    {
        /// <summary>
        /// JsonStringEnumConverter writes member names, not numbers, so renaming a member breaks
        /// stored JSON while reordering does not.
        /// </summary>
        String,
        Integer,
        Long,
        Decimal,
        Double,
        Single,
        DateTime,
        Time,
        Boolean,
        Xml,
        Guid,
        Binary
    }
}
