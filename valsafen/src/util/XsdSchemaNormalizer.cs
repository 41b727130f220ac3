/*
 * Loads the schema at url, resolving imports and includes through XmlUrlResolver, compiles the
 * set, and writes the main schema, after XmlSchemaIncludeNormalizer.BuildIncludeFreeXmlSchema,
 * into writer. That text is read back through writer.ToString() into the returned XmlDocument, so
 * writer must be one whose ToString returns what was written, such as a StringWriter.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace valsafen.util {
    public class XsdSchemaNormalizer{
        public static XmlDocument NormalizeXmlSchema(string url, TextWriter writer){
            XmlDocument doc = null;
            try{
                
                XmlSchemaSet schemaSet = new XmlSchemaSet();
                schemaSet.XmlResolver = new XmlUrlResolver();
                XmlSchema mainSchema;
                using (XmlReader reader = XmlReader.Create(url))
                    mainSchema = schemaSet.Add(XmlSchema.Read(reader, null));
                schemaSet.Compile();
                doc = new XmlDocument();
                foreach (XmlSchema xs in schemaSet.Schemas()) {
                    // Imported schemas sit in the set beside the one at url; only that one is
                    // written, and its imports stay as entries.
                    if (xs != mainSchema)
                        continue;
                    XmlSchemaIncludeNormalizer.BuildIncludeFreeXmlSchema(xs).Write(writer);
                    StringReader sr = new StringReader(writer.ToString());
                    doc.Load(sr);
                    sr.Close();
                    sr.Dispose();
                }
                // writer is closed and disposed here, so the caller must not write to it
                // afterwards.
                writer.Close();
                writer.Dispose();
                return doc;
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
