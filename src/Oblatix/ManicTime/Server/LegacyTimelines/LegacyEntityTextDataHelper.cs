/*
 * Converts between legacy XML text data and key/value pairs. Reading yields each child of the root
 * element as a camel-cased name with its text, parsing a numeric RelatedActivityId into an int and
 * dropping IsOvernightActivity. Writing joins the extra values with an optional related activity
 * id and notes, Pascal-cases each key into a child element, and wraps them in a root element. That
 * root's name is built from the schema's prefix, the entity type and "TextData". Both public
 * writers share one private builder and the same schema-to-prefix table.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines
{
    public static class LegacyEntityTextDataHelper
    {
        public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string textData)
        {
            if (!String.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
            {
                // skip UTF-8 BOM
                textData = textData.Substring(1);
            }

            // Null or empty text yields no pairs. Because this is an iterator, malformed XML
            // throws from Parse only when the result is first enumerated.
            var rootElement = String.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
            if (rootElement == null)
            {
                yield break;
            }

            foreach (var element in rootElement.Elements())
            {
                // Self-closing elements such as <Notes/> are skipped, but <Notes></Notes> is not
                // IsEmpty and yields an empty string.
                if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity")
                {
                    continue;
                }

                // For example, RelatedActivityId with text 42 yields the int 42, while a
                // non-numeric RelatedActivityId and every other element keep their string text.
                yield return new KeyValuePair<string, object>
                (
                    element.Name.LocalName.ToCamelCase(),
                    element.Name.LocalName == "RelatedActivityId" && Int32.TryParse(element.Value, out var relatedActivityId)
                        ? relatedActivityId
                        : element.Value
                );
            }
        }

        public static string GetTextDataFromActivity(string schemaName, string entityTypeName, int? relatedActivityId, string activityNotes, ExpandoObject other)
        {
            return GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);
        }

        public static string GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject other)
        {
            return GetTextData(schemaName, entityTypeName, null, null, other);
        }

        private static string GetTextData(string schemaName, string entityTypeName, int? relatedActivityId, string activityNotes, ExpandoObject other)
        {
            // Null notes count as nothing to write, but an empty notes string still counts as
            // content and produces an empty Notes element.
            if ((other == null || !other.Any()) && relatedActivityId == null && activityNotes == null)
            {
                return null;
            }

            // Unknown schema names return null here, so the throw in GetTextDataRootName is not
            // reached from this path.
            if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
            {
                return null;
            }

            var pairs = (other ?? Enumerable.Empty<KeyValuePair<string, object>>());

            if (relatedActivityId != null)
            {
                pairs = pairs.Append(new KeyValuePair<string, object>("RelatedActivityId", relatedActivityId.Value));
            }

            if (activityNotes != null)
            {
                pairs = pairs.Append(new KeyValuePair<string, object>("Notes", activityNotes));
            }

            // A null value produces an empty element, which GetValuesFromTextData later skips. A
            // key that is not a valid XML name throws when it is converted to an element name.
            var childElements = pairs
                .Select(p => new XElement(p.Key.ToPascalCase(), p.Value))
                .ToArray();

            if (!childElements.Any())
            {
                return null;
            }

            var textDataRootName = GetTextDataRootName(schemaName, entityTypeName);
            var element = new XElement(textDataRootName, childElements);
            return element.ToString(SaveOptions.DisableFormatting);
        }

        private static XName GetTextDataRootName(string schemaName, string entityTypeName)
        {
            if (!TextDataRootPrefixBySchemaName.TryGetValue(schemaName, out var rootElementPrefix))
            {
                throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
            }

            // For example, the prefix Tag with entity type Group gives the root element name
            // TagGroupTextData.
            return rootElementPrefix + entityTypeName + "TextData";
        }

        /// <summary>
        /// Maps each supported change-log schema type name to its root element prefix. Schemas not
        /// listed here get no text data.
        /// </summary>
        readonly static Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
        {
            { ChangeLogSchemas.Application.Type.Name, "Application" },
            { ChangeLogSchemas.Document.Type.Name, "Document" },
            { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
            { ChangeLogSchemas.Tag.Type.Name, "Tag" },
        };
    }
}
