namespace EldeTia.Templates.Services;

using EldeTia.Templates.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// Serialises a template document to, and back from, the JSON surface a script edits and a diff
/// compares. Every public readable member of a model class is carried, except those
/// <see cref="Excluded"/> names; members marked XmlIgnore are carried only where
/// <see cref="Included"/> names them.
/// </summary>
public static class ScriptSurface
{
    /// <summary>
    /// Members <see cref="Carried"/> must drop, by the model class that holds them.
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, HashSet<string>> Excluded =
        new Dictionary<Type, HashSet<string>>
        {
            [typeof(DataTemplate)] = new(StringComparer.Ordinal)
            {
                "Category", "Name", "FullFileName", "FileName", "DynamicQueriesXml", "References",
                "ExcludeDuplicates",
                "Deployment", "Cloneable",
                "IconColorLight", "IconColorDark", "IconForegroundLight", "IconForegroundDark",
                "TrackChanges", "MinEldeTiaVersion",
            },
            [typeof(Column)] = new(StringComparer.Ordinal) { "SortOrder", "SortDirection", "OnCloneAction" },
        };

    /// <summary>
    /// Members that are carried although the model marks them XmlIgnore.
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, HashSet<string>> Included =
        new Dictionary<Type, HashSet<string>>
        {
            [typeof(Table)] = new(StringComparer.Ordinal) { "DeleteCascade", "DeleteEnabledSpecified" },
        };

    /// <summary>
    /// Every member name either table lists, as (class, name) pairs.
    /// </summary>
    internal static IEnumerable<(Type Type, string Name)> ListedNames() =>
        Included.Concat(Excluded).SelectMany(pair =>
            pair.Value.Select(name => (pair.Key, name)));

    /// The document as written: every carried member the instance holds a value of, under its
    /// surface name. Nothing the instance never held is written, so a minimal template compares
    /// by what it actually sets.
    public static JsonObject Write(DataTemplate template)
    {
        // Write the root through WriteObject, so the same default and empty-list omissions apply
        // to the template itself.
        ArgumentNullException.ThrowIfNull(template);
        return WriteObject(template);
    }

    /// Reads a surface back into its model classes: the serialised members by type, so an enum
    /// reads back as the model's own enum and not `JsonElement`. Everything the surface did not
    /// write stays at the type's own defaults.
    public static DataTemplate Read(JsonObject surface, string? fileName = null)
    {
        ArgumentNullException.ThrowIfNull(surface);
        DataTemplate template = (DataTemplate)ReadObject(typeof(DataTemplate), surface);
        // FullFileName is excluded from the surface, so this argument is its only source on read.
        // A blank name leaves the type's default.
        if (!string.IsNullOrWhiteSpace(fileName)) template.FullFileName = fileName;
        return template;
    }

    private static JsonObject WriteObject(object instance)
    {
        JsonObject node = new();
        // The type's defaults: a property still holding its own default is one nothing has set,
        // and writing it says the template specified something it never did.
        object? defaults = TryCreate(instance.GetType());
        // A State's Xml members are written only at deploy time.
        bool carryXml = instance is not State state || state.DeployTime;
        foreach (PropertyInfo property in Carried(instance.GetType()))
        {
            object? value = property.GetValue(instance);
            if (value is null) continue;
            // Matched on the CLR name, before NameOf strips the Xml suffix, so "QueryXml" is
            // tested here but written as "query".
            if (!carryXml && property.Name.EndsWith("Xml", StringComparison.Ordinal)) continue;
            JsonNode? element = WriteValue(value, property);
            // A value of a type the switch does not cover, outside the model namespace, yields
            // null and is left out rather than failing.
            if (element is null) continue;
            // Only scalars are compared with the defaults. A nested object is written even when it
            // equals the default, unless it writes as an empty list. For example, an int still 0
            // on a fresh instance is dropped.
            if (defaults is not null && element is JsonValue && Equals(value, property.GetValue(defaults))) continue;
            // An empty list is left out as well: it is what every template that never set one holds.
            if (element is JsonArray carried && carried.Count == 0) continue;
            node[NameOf(property)] = element;
        }
        return node;
    }

    private static JsonNode? WriteValue(object value, PropertyInfo property)
    {
        switch (value)
        {
            case string text: return JsonValue.Create(text);
            case bool flag: return JsonValue.Create(flag);
            case Enum @enum: return JsonValue.Create(@enum.ToString());
            case int or long or short or byte or decimal or double or float:
                // Numbers go out as invariant-culture strings, so 1.5 is written "1.5" and never
                // "1,5". ValueOf expects exactly this form.
                return JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture));
            case XmlNode[] xml:
                // Only the text survives. Markup is flattened to its inner text, and ReadInto
                // restores it as a single text node.
                return JsonValue.Create(TextOf(xml));
            case System.Collections.IList list:
                JsonArray array = new();
                foreach (object item in list)
                {
                    // Null items are dropped, so the array can be shorter than the list.
                    if (item is null) continue;
                    if (!IsModel(item.GetType()))
                    {
                        JsonNode? scalar = WriteValue(item, property);
                        if (scalar is not null) array.Add(scalar);
                        continue;
                    }
                    JsonObject itemObject = WriteObject(item);
                    // An item type the declaration names among several keeps its element name
                    // as a kind the read side resolves back.
                    string? kind = KindOf(property, item.GetType());
                    if (kind is not null) itemObject["kind"] = kind;
                    array.Add(itemObject);
                }
                return array;
            default:
                return IsModel(value.GetType()) ? WriteObject(value) : null;
        }
    }

    private static object ReadObject(Type type, JsonObject written)
    {
        // Types without a public parameterless constructor cannot be read and throw here.
        object instance = TryCreate(type)
            ?? throw new InvalidOperationException($"'{type.Name}' has no constructor a script surface can read into");
        foreach (PropertyInfo property in Carried(type))
        {
            // An absent key leaves the member at whatever the constructor set.
            JsonNode? node = written[NameOf(property)];
            if (node is not null) ReadInto(instance, property, node);
        }
        return instance;
    }

    private static void ReadInto(object instance, PropertyInfo property, JsonNode node)
    {
        Type type = property.PropertyType;
        if (type == typeof(XmlNode[]))
        {
            string text = node.GetValue<string>();
            XmlDocument document = new();
            property.SetValue(instance, new XmlNode[] { document.CreateTextNode(text) });
            return;
        }
        if (node is JsonArray array && typeof(System.Collections.IList).IsAssignableFrom(type))
        {
            // The list must already exist on the new instance; a null list ignores the array.
            // Items are appended to whatever the constructor put there, and no setter is needed.
            if (property.GetValue(instance) is not System.Collections.IList list) return;
            // A non-generic list reads scalar items as strings, since the target type is object.
            Type item = type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
            foreach (JsonNode? element in array)
            {
                if (element is null) continue;
                if (element is not JsonObject itemObject)
                {
                    list.Add(ValueOf(element, item));
                    continue;
                }
                // The kind is matched case-insensitively against the XmlArrayItem element names. A
                // kind no attribute names reads back as the declared item type.
                Type actual = itemObject["kind"] is { } kind ? TypeOf(property, kind.GetValue<string>(), item) : item;
                list.Add(ReadObject(actual, itemObject));
            }
            return;
        }
        if (node is JsonObject singular && IsModel(type))
        {
            property.SetValue(instance, ReadObject(type, singular));
            return;
        }
        // Read-only members are left alone.
        if (!property.CanWrite) return;
        property.SetValue(instance, ValueOf(node, type));
    }

    private static object ValueOf(JsonNode node, Type type)
    {
        Type under = Nullable.GetUnderlyingType(type) ?? type;
        if (under == typeof(string)) return node.GetValue<string>();
        if (under == typeof(bool)) return node.GetValue<bool>();
        // Enum.ToString of a flags value gives "A, B", which Enum.Parse accepts. Case is ignored.
        if (under.IsEnum) return Enum.Parse(under, node.GetValue<string>(), ignoreCase: true);
        // Numbers must arrive as JSON strings, as Write produces them. A bare JSON number makes
        // GetValue<string> throw.
        return Convert.ChangeType(node.GetValue<string>(), under, CultureInfo.InvariantCulture);
    }

    /// The members a type's surface carries: public readable instance properties taking no
    /// arguments, in name order so the serialised output is stable from run to run.
    internal static IEnumerable<PropertyInfo> Carried(Type type) => type
        .GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(property => property.GetIndexParameters().Length == 0)
        // An XmlIgnore member is carried only as XmlNode[] text or where Included names it.
        .Where(property => property.GetCustomAttribute<XmlIgnoreAttribute>() is null
            || property.PropertyType == typeof(XmlNode[]) || IsIncluded(type, property.Name))
        .Where(property => !IsExcluded(type, property.Name))
        .OrderBy(property => property.Name, StringComparer.Ordinal);

    /// Whether the type at any level of the loaded type's hierarchy includes the member.
    private static bool IsIncluded(Type type, string name)
    {
        for (Type? level = type; level is not null; level = level.BaseType)
            if (Included.TryGetValue(level, out HashSet<string>? names) && names.Contains(name))
                return true;
        return false;
    }

    /// Whether the type at any level of the loaded type's hierarchy excludes the member.
    private static bool IsExcluded(Type type, string name)
    {
        for (Type? level = type; level is not null; level = level.BaseType)
            if (Excluded.TryGetValue(level, out HashSet<string>? names) && names.Contains(name))
                return true;
        return false;
    }

    /// The member's surface name: camel case, without a trailing String or Xml.
    private static string NameOf(PropertyInfo property)
    {
        string name = property.Name;
        // "ConditionString" becomes "condition" and "QueryXml" becomes "query". The length checks
        // keep a property named exactly "String" or "Xml" from becoming empty before name[0].
        if (name.EndsWith("String", StringComparison.Ordinal) && name.Length > 6) name = name[..^6];
        else if (name.EndsWith("Xml", StringComparison.Ordinal) && name.Length > 3) name = name[..^3];
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// A member's element name for a concrete item type, where the declaration names several
    /// item types; the type's own name where none of them matches or gives an element name; null
    /// for fewer than two.
    private static string? KindOf(PropertyInfo property, Type actual)
    {
        XmlArrayItemAttribute[] items = property.GetCustomAttributes<XmlArrayItemAttribute>().ToArray();
        // With one attribute or none, the item type is unambiguous, so no kind is written.
        if (items.Length < 2) return null;
        return items.FirstOrDefault(item => item.Type == actual)?.ElementName is { Length: > 0 } name ? name : actual.Name;
    }

    private static Type TypeOf(PropertyInfo property, string kind, Type fallback) =>
        property.GetCustomAttributes<XmlArrayItemAttribute>()
            .FirstOrDefault(item => string.Equals(string.IsNullOrEmpty(item.ElementName) ? item.Type?.Name : item.ElementName, kind, StringComparison.OrdinalIgnoreCase))
            ?.Type ?? fallback;

    private static string TextOf(XmlNode[] nodes)
    {
        StringBuilder text = new();
        foreach (XmlNode node in nodes) text.Append(node.InnerText);
        return text.ToString();
    }

    private static bool IsModel(Type type) =>
        type.Namespace?.StartsWith("EldeTia.Templates.Model", StringComparison.Ordinal) ?? false;

    private static object? TryCreate(Type type)
    {
        // Only a missing constructor is caught. An exception thrown by a constructor still
        // propagates.
        try { return Activator.CreateInstance(type); }
        // A type with no public parameterless constructor carries nothing the surface can read into.
        catch (MissingMethodException) { return null; }
    }
}
