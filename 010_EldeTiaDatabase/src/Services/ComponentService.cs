/*
 * Reads one template file from disk and picks its kind by searching the raw text for a
 * DataComponent or ObjectComponent element. It then deserializes the file against that kind's
 * schema. A missing file, text of neither kind, or an exception during the read is logged and
 * returns null, so callers must check for null.
 */
using System.IO;
using System.Xml.Schema;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Services;

/// <summary>Loads single template files: a DataComponent or an ObjectComponent, validated against its schema.</summary>
public sealed class ComponentService : IComponentService
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>The template in the file, or null where the file is missing or holds no template that reads.</summary>
    public IEldeTiaTemplate LoadTemplate(string filePath)
    {
        var file = new FileInfo(filePath);

        if (!file.Exists)
        {
            Log.LogError("Template File Not Found: {Path}", filePath);
            return null;
        }

        // Schema problems are logged and do not stop the read.
        ValidationEventHandler validation = (_, args) =>
        {
            if (args.Severity == XmlSeverityType.Error)
                Log.LogError("Schema validation error in {File}: {Message}", filePath, args.Message);
            else
                Log.LogWarning("Schema validation warning in {File}: {Message}", filePath, args.Message);
        };

        try
        {
            var text = File.ReadAllText(file.FullName);
            // The id is the MD5 of the upper-cased file name alone, so the same name in another
            // folder or letter case gets the same id.
            var componentId = SecurityUtils.CalculateMD5Hash(file.Name.ToUpperInvariant());

            // The DataComponent test runs first, so text holding both element names is read as a
            // data template. The match is an ordinal substring search and also hits the name
            // inside comments.
            if (text.Contains("<DataComponent"))
            {
                var template = XmlUtils.DeserializeFromXml<DataTemplate>(file.FullName, TemplateService.GetDataComponentSchema(), validation);

                template.ComponentId = componentId;
                template.FullFileName = file.FullName;
                template.IsValid = true;
                return template;
            }

            if (text.Contains("<ObjectComponent"))
            {
                var template = XmlUtils.DeserializeFromXml<ObjectTemplate>(file.FullName, TemplateService.GetObjectComponentSchema(), validation);

                template.ComponentId = componentId;
                template.FullFileName = file.FullName;
                template.IsValid = true;
                return template;
            }

            Log.LogWarning("Template file does not contain DataComponent or ObjectComponent: {Path}", filePath);
            return null;
        }
        catch (Exception ex)
        {
            // Read, parse and schema failures all end here and are logged with the exception.
            Log.LogError(ex, "Failed to load template: {Path}", filePath);
            return null;
        }
    }
}
