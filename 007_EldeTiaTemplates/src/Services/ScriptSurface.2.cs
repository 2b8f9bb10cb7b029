using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using EldeTia.Templates.Model;

namespace EldeTia.Templates.Services;

/// <summary>
/// The compiler's surface in the scripting language - a template's in-memory form as the JSON a `.eldetia` script
/// is, written, and translated back.
///
/// The surface is the model, not a copy of it: it is reflected from the model's own `[XmlIgnore]` carry annotations,
/// so a new property is carried the instant the model grows one.
///
/// `Included` and `Excluded` adjust that mapping, so `Carried` pins the scriptable surface exactly: `SortOrder` is not
/// carried on a column, while a table's `DeleteCascade`/`DeleteEnabledSpecified` are.
///</summary>
public static class ScriptSurface
{
	/// <summary>
	/// Properties the model's carry mapping leaves out, which the script surface needs.
	///</summary>
	private static readonly IReadOnlyDictionary<Type, HashSet<string>> Included =
		new Dictionary<Type, HashSet<string>>
		{
			[typeof(EldeTia.Templates.Model.Table)] = new()
			{
				nameof(EldeTia.Templates.Model.Table.DeleteCascade),
				nameof(EldeTia.Templates.Model.Table.DeleteEnabledSpecified),
			},
		};

	/// <summary>
	/// Properties the model carries, but a script does not author.
	/// 
	/// The counterpart of `Included`, and the same principle: carried in the type is not the same as carried in the
	/// surface.
	///</summary>
	private static readonly IReadOnlyDictionary<Type, HashSet<string>> Excluded =
		new Dictionary<Type, HashSet<string>>
		{
			[typeof(EldeTia.Templates.Model.DataTemplate)] = new()
			{
				nameof(EldeTia.Templates.Model.DataTemplate.Category),
				nameof(EldeTia.Templates.Model.DataTemplate.Name),
				nameof(EldeTia.Templates.Model.DataTemplate.FullFileName),
				nameof(EldeTia.Templates.Model.DataTemplate.FileName),
				nameof(EldeTia.Templates.Model.DataTemplate.DynamicQueriesXml),
				nameof(EldeTia.Templates.Model.DataTemplate.References),
				nameof(EldeTia.Templates.Model.DataTemplate.ExcludeDuplicates),
				nameof(EldeTia.Templates.Model.DataTemplate.Deployment),
				nameof(EldeTia.Templates.Model.DataTemplate.Cloneable),
				nameof(EldeTia.Templates.Model.DataTemplate.IconColorLight),
				nameof(EldeTia.Templates.Model.DataTemplate.IconColorDark),
				nameof(EldeTia.Templates.Model.DataTemplate.IconForegroundLight),
				nameof(EldeTia.Templates.Model.DataTemplate.IconForegroundDark),
				nameof(EldeTia.Templates.Model.DataTemplate.TrackChanges),
				nameof(EldeTia.Templates.Model.DataTemplate.MinEldeTiaVersion),
				},
			[typeof(EldeTia.Templates.Model.Column)] = new()
			{
				nameof(EldeTia.Templates.Model.Column.SortOrder),
				nameof(EldeTia.Templates.Model.Column.SortDirection),
				nameof(EldeTia.Templates.Model.Column.OnCloneAction),
			},
		};

	/// <summary>
	/// Every type and property name listed in `Included` and `Excluded`, paired with its owning
	/// type.
	/// </summary>
	internal static IEnumerable<(Type Owner, string Name)> ListedNames() =>
		Included.Concat(Excluded).SelectMany(pair => pair.Value.Select(name => (pair.Key, name)));

	public static JsonObject Write(DataTemplate template)
	{
		ArgumentNullException.ThrowIfNull(template);
		return WriteObject(template);
	}

	/// <summary>
	/// Translates a script surface back to the typed template.
	///
	/// A property the surface does not carry is left as the freshly constructed template holds it.
	///</summary>
	public static DataTemplate Read(JsonObject surface, string? fileName = null)
	{
		ArgumentNullException.ThrowIfNull(surface);
		var template = (DataTemplate)ReadObject(typeof(DataTemplate), surface);
		// A null or whitespace file name leaves `FullFileName` as the fresh template holds it,
		// since that property is excluded from the surface.
		if (!string.IsNullOrWhiteSpace(fileName))
		{
			template.FullFileName = fileName;
		}
		return template;
	}

	private static JsonObject WriteObject(object instance)
	{
		var written = new JsonObject();
		// The defaults are those of a freshly constructed instance of the same type.
		var bare = TryCreate(instance.GetType());

		foreach (var property in Carried(instance.GetType()))
		{
			var value = property.GetValue(instance);
			if (value is null)
			{
				continue;
			}

			// A state that is not deployed at run time does not write its `Xml`-suffixed properties.
			if (instance is State { DeployTime: false } && property.Name.EndsWith("Xml", StringComparison.Ordinal))
			{
				continue;
			}

			var node = WriteValue(value, property);
			if (node is null)
			{
				continue;
			}

			// A scalar equal to the freshly constructed default is not written.
			if (bare is not null && node is JsonValue && value.Equals(property.GetValue(bare)))
			{
				continue;
			}

			// An empty list is not written.
			if (node is JsonArray empty && empty.Count == 0)
			{
				continue;
			}

			written[NameOf(property)] = node;
		}

		return written;
	}

	private static JsonNode? WriteValue(object value, PropertyInfo property)
	{
		switch (value)
		{
			case string text:
				return JsonValue.Create(text);
			case bool flag:
				return JsonValue.Create(flag);
			case Enum enumValue:
				return JsonValue.Create(enumValue.ToString());
			// Numbers are written as JSON strings, and `ValueOf` reads them back through
			// `Convert.ChangeType`. For example, 1.5 is written as "1.5" in every culture.
			case int or long or short or byte or decimal or double or float:
				// Invariant culture: a decimal comma must never reach a script.
				return JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture));
			case XmlNode[] nodes:
				return JsonValue.Create(TextOf(nodes));
			case IList list:
				var array = new JsonArray();
				foreach (var element in list)
				{
					if (element is null)
					{
						continue;
					}

					if (!IsModel(element.GetType()))
					{
						// Scalars inside a list use the same conversions as top-level scalars, so
						// numbers become strings here too.
						if (WriteValue(element, property) is JsonNode scalar)
						{
							array.Add(scalar);
						}

						continue;
					}

					var carried = WriteObject(element);

					// A list declaring several item types names each element's kind, so the reader can resolve its type.
					var kind = KindOf(property, element.GetType());
					if (kind is not null)
					{
						carried["kind"] = kind;
					}

					array.Add(carried);
				}

				return array;
			default:
				// A value that is neither a scalar, a list nor a model object yields null, and the
				// caller leaves it out of the script.
				return IsModel(value.GetType()) ? WriteObject(value) : null;
		}
	}

	private static object ReadObject(Type type, JsonObject written)
	{
		// Reading needs a public parameterless constructor. Without one the whole read fails,
		// whereas writing only loses its default comparison.
		var instance = TryCreate(type) ?? throw new InvalidOperationException(
			$"'{type.Name}' has no constructor a script surface can read into");

		foreach (var property in Carried(type))
		{
			var node = written[NameOf(property)];
			if (node is null)
			{
				continue;
			}

			ReadInto(instance, property, node);
		}

		return instance;
	}

	private static void ReadInto(object instance, PropertyInfo property, JsonNode node)
	{
		var type = property.PropertyType;

		// The markup nodes are one shape: a single text node holding a whole XML fragment.
		if (type == typeof(XmlNode[]))
		{
			var document = new XmlDocument();
			// The whole fragment comes back as one text node, not parsed XML. `TextOf` joins the
			// nodes' `InnerText` on write, so several nodes collapse into one.
			property.SetValue(instance, new XmlNode[] { document.CreateTextNode(node.GetValue<string>()) });
			return;
		}

		if (node is JsonArray array && typeof(IList).IsAssignableFrom(type))
		{
			// Lists are filled in place through the getter, so a list property needs no setter.
			// Items are added after any the fresh instance already holds.
			if (property.GetValue(instance) is not IList target)
			{
				return;
			}

			var elementType = type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
			foreach (var item in array)
			{
				if (item is null)
				{
					continue;
				}

				if (item is JsonObject obj)
				{
					var kind = obj["kind"];
					// Matching `kind` is case-insensitive. An unknown or missing kind falls back
					// to the list's generic element type, or to `object` for a non-generic list.
					var concrete = kind is not null ? TypeOf(property, kind.GetValue<string>(), elementType) : elementType;
					target.Add(ReadObject(concrete, obj));
				}
				else
				{
					target.Add(ValueOf(item, elementType));
				}
			}

			return;
		}

		// A nested model object is read into a fresh instance that replaces the current one.
		if (node is JsonObject nested && IsModel(type))
		{
			property.SetValue(instance, ReadObject(type, nested));
			// Any values the constructor placed in the nested object are discarded.
			return;
		}

		// A read-only scalar property keeps the fresh instance's value.
		if (!property.CanWrite)
		{
			return;
		}

		property.SetValue(instance, ValueOf(node, type));
	}

	private static object? ValueOf(JsonNode node, Type type)
	{
		var target = Nullable.GetUnderlyingType(type) ?? type;
		if (target == typeof(string))
		{
			return node.GetValue<string>();
		}

		if (target == typeof(bool))
		{
			return node.GetValue<bool>();
		}

		if (target.IsEnum)
		{
			// Enum names are matched case-insensitively. A name that matches no member throws.
			return Enum.Parse(target, node.GetValue<string>(), ignoreCase: true);
		}

		// Any other scalar, including numbers, is expected as a JSON string and converted with
		// invariant culture.
		return Convert.ChangeType(node.GetValue<string>(), target, CultureInfo.InvariantCulture);
	}

	internal static IEnumerable<PropertyInfo> Carried(Type type) =>
		type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
			.Where(property => property.GetIndexParameters().Length == 0)
			.Where(property => property.GetCustomAttribute<System.Xml.Serialization.XmlIgnoreAttribute>() is null
				|| property.PropertyType == typeof(XmlNode[]) || IsIncluded(type, property.Name))
			.Where(property => !IsExcluded(type, property.Name))
			.OrderBy(property => property.Name, StringComparer.Ordinal);

	private static bool IsIncluded(Type type, string name)
	{
		// Walks the base types, so an entry listed for a base type also applies to every derived
		// type.
		for (var current = type; current is not null; current = current.BaseType)
		{
			if (Included.TryGetValue(current, out var names) && names.Contains(name))
			{
				return true;
			}
		}

		return false;
	}

	private static bool IsExcluded(Type type, string name)
	{
		for (var current = type; current is not null; current = current.BaseType)
		{
			if (Excluded.TryGetValue(current, out var names) && names.Contains(name))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// The JSON key of a property: its CLR name without a trailing `String` or `Xml`, with a lower-case first letter.
	///</summary>
	private static string NameOf(PropertyInfo property)
	{
		var name = property.Name;
		if (name.EndsWith("String", StringComparison.Ordinal) && name.Length > 6)
		{
			name = name[..^6];
		}
		else if (name.EndsWith("Xml", StringComparison.Ordinal) && name.Length > 3)
		{
			name = name[..^3];
		}

		// Strips at most one suffix and keeps at least one character, so `DefaultValueString`
		// becomes `defaultValue` and `QueryXml` becomes `query`. A property named exactly `String`
		// or `Xml` keeps its whole name.
		return char.ToLowerInvariant(name[0]) + name[1..];
	}

	private static string? KindOf(PropertyInfo property, Type actual)
	{
		var items = property.GetCustomAttributes<System.Xml.Serialization.XmlArrayItemAttribute>().ToArray();
		if (items.Length < 2)
		{
			return null;
		}

		// Uses the `XmlArrayItem` element name when one is declared for the actual type, otherwise
		// the CLR type name. A list with fewer than two item declarations gets no `kind`.
		var name = items.FirstOrDefault(item => item.Type == actual)?.ElementName;
		return string.IsNullOrEmpty(name) ? actual.Name : name;
	}

	private static Type TypeOf(PropertyInfo property, string kind, Type fallback)
	{
		var items = property.GetCustomAttributes<System.Xml.Serialization.XmlArrayItemAttribute>().ToArray();
		return items.FirstOrDefault(item => string.Equals(
				string.IsNullOrEmpty(item.ElementName) ? item.Type?.Name : item.ElementName, kind, StringComparison.OrdinalIgnoreCase))?.Type
			?? fallback;
	}

	private static string TextOf(XmlNode[] nodes)
	{
		var builder = new StringBuilder();
		foreach (var node in nodes)
		{
			builder.Append(node.InnerText);
		}

		return builder.ToString();
	}

	private static bool IsModel(Type type) =>
		type.Namespace is not null && type.Namespace.StartsWith("EldeTia.Templates.Model", StringComparison.Ordinal);

	private static object? TryCreate(Type type)
	{
		try
		{
			return Activator.CreateInstance(type);
		}
		catch (MissingMethodException)
		{
			return null;
		}
	}
}
