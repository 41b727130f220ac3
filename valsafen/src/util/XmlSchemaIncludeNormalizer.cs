/*
 * Copies one schema into a new XmlSchema. Its top-level defaults, namespace, id and version are
 * copied first. Every object in its global tables then becomes a top-level item of the new schema.
 * These tables are only filled once the source schema has been compiled. Of its external
 * references, only the ones that are not includes are kept.
 */
using System;
using System.Xml.Schema;

namespace valsafen.util
{
    public class XmlSchemaIncludeNormalizer
    {
        public static XmlSchema BuildIncludeFreeXmlSchema(XmlSchema inSch)
        {
            XmlSchema newSchema = new XmlSchema();

            AddSchema(newSchema, inSch);

            return newSchema;
        }

        private static void AddSchema(XmlSchema outSch, XmlSchema add)
        {
            outSch.AttributeFormDefault = add.AttributeFormDefault;
            outSch.BlockDefault = add.BlockDefault;
            outSch.ElementFormDefault = add.ElementFormDefault;
            outSch.FinalDefault = add.FinalDefault;
            outSch.Id = add.Id;
            outSch.TargetNamespace = add.TargetNamespace;
            outSch.Version = add.Version;

            AddTableToSchema(outSch, add.AttributeGroups);
            AddTableToSchema(outSch, add.Attributes);
            AddTableToSchema(outSch, add.Elements);
            AddTableToSchema(outSch, add.Groups);
            AddTableToSchema(outSch, add.Notations);
            AddTableToSchema(outSch, add.SchemaTypes);

            // Include entries are dropped because the compiled tables above already hold the
            // components they brought in; imports and redefines are carried over as they are.
            for (int i = 0; i < add.Includes.Count; i++)
            {
                if (!(add.Includes[i] is XmlSchemaInclude))
                {
                    outSch.Includes.Add(add.Includes[i]);
                }
            }
        }

        private static void AddTableToSchema(XmlSchema outSch, XmlSchemaObjectTable table)
        {
            System.Collections.IDictionaryEnumerator en = table.GetEnumerator();

            while (en.MoveNext())
            {
                // Each table entry maps a qualified name to its schema object; only the object
                // (Value) is added, and the name key is discarded.
                outSch.Items.Add((XmlSchemaObject)en.Value);
            }
        }
    }
}
