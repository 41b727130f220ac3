/*
 * Stand-in for the YADE xml2ini converter, which no registry serves. It is started by the
 * editor's YADE plug-in as: XmlToIniConverter <schema.xsd> <settings.xml> <settings.ini>
 * It checks the XML file against the schema, then writes the INI file: one [section] per element
 * that holds other elements or attributes, named by its "name" attribute or else by its element
 * name, with one key=value line per attribute and per text-only child element.
 */
package xml2ini;

import java.io.File;
import java.io.IOException;
import java.io.PrintWriter;
import java.nio.charset.StandardCharsets;
import javax.xml.XMLConstants;
import javax.xml.parsers.DocumentBuilderFactory;
import javax.xml.transform.stream.StreamSource;
import javax.xml.validation.SchemaFactory;
import org.w3c.dom.Document;
import org.w3c.dom.Element;
import org.w3c.dom.NamedNodeMap;
import org.w3c.dom.Node;
import org.xml.sax.SAXException;

public class XmlToIniConverter {

    public static void main(String[] args) {
        if (args.length != 3) {
            System.err.println("[ERROR] usage: XmlToIniConverter <schema.xsd> <settings.xml> <settings.ini>");
            System.exit(2);
        }
        try {
            File xsd = new File(args[0]);
            File xml = new File(args[1]);
            File ini = new File(args[2]);
            if (args[0].length() > 0) {
                SchemaFactory.newInstance(XMLConstants.W3C_XML_SCHEMA_NS_URI).newSchema(xsd)
                        .newValidator().validate(new StreamSource(xml));
                System.out.println("[info] " + xml + " is valid against " + xsd);
            }
            Document doc = DocumentBuilderFactory.newInstance().newDocumentBuilder().parse(xml);
            int sections;
            try (PrintWriter out = new PrintWriter(ini, StandardCharsets.UTF_8)) {
                sections = writeSection(doc.getDocumentElement(), out);
            }
            System.out.println("[info] " + sections + " sections written to " + ini);
        } catch (SAXException e) {
            System.err.println("[ERROR] " + e.getMessage());
            System.exit(1);
        } catch (Exception e) {
            System.err.println("[ERROR] " + e);
            System.exit(1);
        }
    }

    /** Writes the element's section, then those of its child elements; returns their count. */
    private static int writeSection(Element element, PrintWriter out) throws IOException {
        int count = 0;
        if (isSection(element)) {
            String name = element.hasAttribute("name") ? element.getAttribute("name") : element.getTagName();
            out.println("[" + name + "]");
            NamedNodeMap attributes = element.getAttributes();
            for (int i = 0; i < attributes.getLength(); i++) {
                Node a = attributes.item(i);
                if (!a.getNodeName().startsWith("xmlns") && !a.getNodeName().startsWith("xsi:")) {
                    out.println(a.getNodeName() + "=" + a.getNodeValue());
                }
            }
            for (Node c = element.getFirstChild(); c != null; c = c.getNextSibling()) {
                if (c instanceof Element && !isSection((Element) c)) {
                    out.println(((Element) c).getTagName() + "=" + c.getTextContent().trim());
                }
            }
            out.println();
            count++;
        }
        for (Node c = element.getFirstChild(); c != null; c = c.getNextSibling()) {
            if (c instanceof Element) {
                count += writeSection((Element) c, out);
            }
        }
        return count;
    }

    private static boolean isSection(Element element) {
        if (element.getAttributes().getLength() > 0) {
            return true;
        }
        for (Node c = element.getFirstChild(); c != null; c = c.getNextSibling()) {
            if (c instanceof Element) {
                return true;
            }
        }
        return false;
    }
}
