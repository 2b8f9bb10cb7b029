/*
 * Wraps XmlSerializer to read objects of type T from a string, a file or a byte array, and to
 * write an object to a file or a string. All reading goes through one XmlReaderSettings builder:
 * without a schema nothing is validated, and with one the document is checked only against the
 * supplied set. Passing an XmlSchema compiles a new set on every call, while CompileSchema plus
 * DeserializeFromContent let a caller compile once. Any result that is not a T ends in
 * InvalidOperationException.
 */
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace EldeTia.Common.Utils;

public class XmlUtils
{
    public static T? DeserializeFromString<T>(string document, XmlSchema? xmlSchema = null, ValidationEventHandler? validationCallback = null)
    {
        XmlReaderSettings settings = GetXmlReaderSettings(xmlSchema, validationCallback);
        var serializer = new XmlSerializer(typeof(T));
        using StringReader documentReader = new StringReader(document);
        using XmlReader reader = XmlReader.Create(documentReader, settings);
        object? value = serializer.Deserialize(reader);
        if (value is T typedValue)
        {
            return typedValue;
        }

        // Also reached when Deserialize returns null, so a successful return is never null.
        throw new InvalidOperationException($"Failed to deserialize XML string into type '{typeof(T).FullName}'.");
    }

    private static XmlReaderSettings GetXmlReaderSettings(XmlSchema? xmlSchema = null, ValidationEventHandler? validationCallback = null)
    {
        // A null XmlSchema gives a null set, which turns validation off.
        return GetXmlReaderSettings(xmlSchema == null ? null : CompileSchema(xmlSchema), validationCallback);
    }

    // Compile once and reuse the XmlSchemaSet across parses with
    // GetXmlReaderSettings(schemas, ...).
    public static XmlSchemaSet CompileSchema(XmlSchema xmlSchema)
    {
        var schemas = new XmlSchemaSet();
        schemas.Add(xmlSchema);
        // Compile throws XmlSchemaException when the schema itself is invalid.
        schemas.Compile();
        return schemas;
    }

    private static XmlReaderSettings GetXmlReaderSettings(XmlSchemaSet? schemas, ValidationEventHandler? validationCallback)
    {
        var xmlSchemaSettings = new XmlReaderSettings();
        // Without a handler, schema errors are thrown as XmlSchemaValidationException and warnings
        // are not reported.
        if (validationCallback != null)
        {
            xmlSchemaSettings.ValidationEventHandler += validationCallback;
        }

        if (schemas != null)
        {
            xmlSchemaSettings.ValidationType = ValidationType.Schema;
            // Warnings also reach the callback. The inline and schema-location flags are cleared so
            // the document is validated only against the supplied set.
            xmlSchemaSettings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            // Keeps xs:key, xs:unique and xs:keyref checks active.
            xmlSchemaSettings.ValidationFlags |= XmlSchemaValidationFlags.ProcessIdentityConstraints;
            xmlSchemaSettings.ValidationFlags &= ~XmlSchemaValidationFlags.ProcessInlineSchema;
            xmlSchemaSettings.ValidationFlags &= ~XmlSchemaValidationFlags.ProcessSchemaLocation;
            xmlSchemaSettings.Schemas = schemas;
        }
        else
        {
            xmlSchemaSettings.ValidationType = ValidationType.None;
        }

        // Whitespace and comment nodes are dropped before the serializer sees them.
        xmlSchemaSettings.IgnoreWhitespace = true;
        xmlSchemaSettings.IgnoreComments = true;
        return xmlSchemaSettings;
    }

    public static T? DeserializeFromXml<T>(string filePath, XmlSchema? xmlSchema = null, ValidationEventHandler? validationCallback = null)
    {
        XmlReaderSettings settings = GetXmlReaderSettings(xmlSchema, validationCallback);
        // FileMode.Open throws FileNotFoundException when the file is missing.
        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        {
            var xmlSerializer = new XmlSerializer(typeof(T));
            using XmlReader xreader = XmlReader.Create(fs, settings);
            object? value = xmlSerializer.Deserialize(xreader);
            if (value is T typedValue)
            {
                return typedValue;
            }

            throw new InvalidOperationException($"Failed to deserialize XML file '{filePath}' into type '{typeof(T).FullName}'.");
        }
    }

    // Variant of DeserializeFromXml that reads in-memory content and reuses a
    // pre-compiled XmlSchemaSet (see CompileSchema).
    public static T? DeserializeFromContent<T>(byte[] content, string filePath, XmlSchemaSet compiledSchemas, ValidationEventHandler? validationCallback = null)
    {
        XmlReaderSettings settings = GetXmlReaderSettings(compiledSchemas, validationCallback);
        // The stream is read-only; filePath only names the source in the error message.
        using (var ms = new MemoryStream(content, writable: false))
        {
            var xmlSerializer = new XmlSerializer(typeof(T));
            using XmlReader xreader = XmlReader.Create(ms, settings);
            object? value = xmlSerializer.Deserialize(xreader);
            if (value is T typedValue)
            {
                return typedValue;
            }

            throw new InvalidOperationException($"Failed to deserialize XML file '{filePath}' into type '{typeof(T).FullName}'.");
        }
    }

    public static void SerializeObject<T>(T toSerialize, string filePath)
    {
        ArgumentNullException.ThrowIfNull(toSerialize);

        // The runtime type drives the serializer, so an object whose runtime type derives from T
        // is written as that derived type.
        var xmlSerializer = new XmlSerializer(toSerialize.GetType());
        // FileMode.Create truncates an existing file; the text is encoded as UTF-16 through
        // Encoding.Unicode.
        using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
        {
            var xmlTextWriter = new XmlTextWriter(fs, Encoding.Unicode);
            xmlSerializer.Serialize(xmlTextWriter, toSerialize);
            fs.Close();
        }
    }

    public static string SerializeObject<T>(T toSerialize)
    {
        ArgumentNullException.ThrowIfNull(toSerialize);

        var xmlSerializer = new XmlSerializer(toSerialize.GetType());
        var writer = new StringWriter();

        // The StringWriter reports UTF-16, so the XML declaration in the returned string names
        // that encoding.
        var xmlTextWriter = new XmlTextWriter(writer);
        xmlSerializer.Serialize(xmlTextWriter, toSerialize);

        return writer.ToString();
    }

}
