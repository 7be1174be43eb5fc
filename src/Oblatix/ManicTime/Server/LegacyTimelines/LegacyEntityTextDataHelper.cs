using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

/// <summary>
/// Helper class for converting between legacy TextData property and values.
/// </summary>
public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// All entity text data was previously created with an extra root element with a name based on the entity schema or entity type.
    /// Text data for new entities may be created in a different way.
    /// <para/>
    /// For this reason, instead of getting entire XML content, we need to get its root element children elements containing actual values.
    /// </summary>
    /// <param name="textData">XML content.</param>
    /// <returns>Name-value pairs of the root element's children, with names in camel case.</returns>
    public static IEnumerable<KeyValuePair<string, object?>> GetValuesFromTextData(string? textData)
    {
        // Strip BOM if present
        if (!string.IsNullOrEmpty(textData) && textData[0] == 65279)
        {
            // Dropping the byte order mark means parsing starts at the XML itself.
            textData = textData.Substring(1);
        }

        // Null or empty text yields no values. As an iterator, this method parses only on first
        // enumeration, so malformed XML throws an XmlException at that point, not at the call.
        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null)
        {
            yield break;
        }

        foreach (var element in root.Elements())
        {
            // Self-closing elements such as <Notes /> are skipped, and so are the null values that
            // GetTextData writes in this form. An element written as <Notes></Notes> is not empty
            // here and yields an empty string.
            if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity")
            {
                continue;
            }

            object? value;
            // RelatedActivityId becomes an int only when it parses; otherwise it stays a string
            // like every other value.
            if (element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var id))
            {
                value = id;
            }
            else
            {
                value = element.Value;
            }

            // Keys are camel-cased here and turned back into Pascal case by GetTextData when
            // writing.
            yield return new(element.Name.LocalName.ToCamelCase(), value);
        }
    }

    /// <summary>
    /// Gets legacy entity text data for an activity entity based on its schema name, entity type name, related activity ID, notes and other custom properties.
    /// </summary>
    /// <param name="schemaName">Legacy text data schema name.</param>
    /// <param name="entityTypeName">Timeline entity type name.</param>
    /// <param name="relactedActivityId">Related activity ID.</param>
    /// <param name="activityNotes">Activity notes.</param>
    /// <param name="other">Other custom activity properties.</param>
    public static string? GetTextDataFromActivity(string schemaName, string entityTypeName, int? relactedActivityId, string? activityNotes, ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, relactedActivityId, activityNotes, other);
    }

    /// <summary>
    /// Gets legacy entity text data for a group or folder entity based on its schema name, entity type name and custom properties.
    /// </summary>
    /// <param name="schemaName">Legacy text data schema name.</param>
    /// <param name="entityTypeName">Timeline entity type name.</param>
    /// <param name="other">Other custom group properties.</param>
    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, null, null, other);
    }

    private static string? GetTextData(string schemaName, string entityTypeName, int? relactedActivityId, string? activityNotes, ExpandoObject? other)
    {
        // Nothing to write when there are no values at all
        if ((other == null || !other.Any()) && !relactedActivityId.HasValue && activityNotes == null)
        {
            return null;
        }

        // An unknown schema gives null instead of throwing, so the exception in
        // GetTextDataRootName is never reached through this method.
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            return null;
        }

        var values = other ?? Enumerable.Empty<KeyValuePair<string, object?>>();
        if (relactedActivityId.HasValue)
        {
            // Appended after the custom values, so it is written as the last element or just
            // before Notes; a custom key with the same Pascal-case name is not merged and gives a
            // second element.
            values = values.Append(new("RelatedActivityId", relactedActivityId.Value));
        }

        if (activityNotes != null)
        {
            values = values.Append(new("Notes", activityNotes));
        }

        // A null value becomes a self-closing element, which GetValuesFromTextData skips on read.
        var elements = values.Select(pair => new XElement(pair.Key.ToPascalCase(), pair.Value)).ToArray();

        if (!elements.Any())
        {
            return null;
        }

        var root = GetTextDataRootName(schemaName, entityTypeName);
        return new XElement(root, elements).ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaTypeName, string entityTypeName)
    {
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaTypeName)
                     ?? throw new InvalidOperationException($"Unknown text data schema name: {schemaTypeName}");

        // For example, prefix "Tag" and entity type "Group" give "TagGroupTextData"; the string
        // must form a valid XML name, or the conversion to XName throws.
        return prefix + entityTypeName + "TextData";
    }

    /// <summary>
    /// Schemas missing from this map get no text data at all.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" }
    };
}
