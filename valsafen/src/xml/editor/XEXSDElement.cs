using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Xml;

namespace valsafen.xml.editor
{
    /// <summary>
    /// Holds one tree item and the config document it belongs to, and renders that item's element
    /// children either as a tree or as indented text.
    /// </summary>
    public class XEXSDElement
    {
        private XmlDocument _xmlDocument;
        private XETreeViewItem _item;
        // The complexTypes whose children are being listed, outermost first; a type met again
        // below itself is listed without its children, so a recursive type ends.
        private List<String> _complexTypesListed = new List<String>();

        public XEXSDElement(XmlDocument xmlDocument, XETreeViewItem item)
        {
            _xmlDocument = xmlDocument;
            _item = item;
        }

        public XETreeViewItem Item
        {
            get
            {
                return _item;
            }
        }

        public Object GetTreeViewItemHeader(String name)
        {
            TextBlock block = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.Black,
                Text = name
            };
            return block;
        }

        public TreeViewItem GetChildsAsTreeViewItem()
        {
            // This item is created selected and expanded. The window reads TvLeft.SelectedItem
            // after loading to fill the text view.
            TreeViewItem tvi = new TreeViewItem
            {
                Header = GetTreeViewItemHeader(_item.ElementName),
                IsSelected = true,
                IsExpanded = true,
                ToolTip = _item.ElementName,
                Tag = _item.ConfigNode
            };

            GetChildElementsAsTreeViewItem(_item.ConfigNode, tvi);

            return tvi;
        }

        private void GetChildElementsAsTreeViewItem(XmlNode node, TreeViewItem parentItem)
        {
            int listed = _complexTypesListed.Count;
            XmlNodeList childList = GetChildNodes(node);
            if (childList != null)
            {
                foreach (XmlNode child in childList)
                {
                    // Only children with a name attribute are added, and the whole subtree under
                    // an unnamed child is skipped, unlike in the text form below.
                    XmlAttribute nameAttribute = child.Attributes["name"];
                    if (nameAttribute != null)
                    {
                        TreeViewItem item = new TreeViewItem
                        {
                            Header = GetTreeViewItemHeader(nameAttribute.Value),
                            Tag = child,
                            ToolTip = nameAttribute.Value
                        };

                        // The tooltip becomes, for example, "item minOccurs=0
                        // maxOccurs=unbounded"; the status bar shows it on selection.
                        XmlAttribute minOccurs = child.Attributes["minOccurs"];
                        XmlAttribute maxOccurs = child.Attributes["maxOccurs"];
                        if (minOccurs != null)
                        {
                            item.ToolTip += " minOccurs=" + minOccurs.Value;
                        }
                        if (maxOccurs != null)
                        {
                            item.ToolTip += " maxOccurs=" + maxOccurs.Value;
                        }

                        parentItem.Items.Add(item);

                        GetChildElementsAsTreeViewItem(child, item);
                    }
                }
            }
            _complexTypesListed.RemoveRange(listed, _complexTypesListed.Count - listed);
        }

        /// <summary>
        /// Returns all child element names of the given node as formatted string.
        /// </summary>
        /// <param name="node">Node to look for childs.</param>
        /// <param name="name">Name of the result.</param>
        /// <returns>The childs as formatted string.</returns>
        public String GetChildsAsString(XmlNode node, String name)
        {
            StringBuilder sb = new StringBuilder();
            // The title is indented by 4 blanks, and the first level of children starts at level
            // 2, which is 8 blanks.
            sb
                .Append(Environment.NewLine)
                .Append(' ', 4)
                .Append(name)
                .Append(' ', 4)
                .Append(Environment.NewLine)
                .Append(GetChildElementsAsString(node, 2));

            return sb.ToString();
        }

        /// <summary>
        /// Returns all child element names of the given node as formatted string.
        /// </summary>
        /// <param name="node">Node to look for childs.</param>
        /// <param name="level">Level is used for the amount of blanks to print.</param>
        /// <returns>The childs as formatted string.</returns>
        private StringBuilder GetChildElementsAsString(XmlNode node, int level)
        {
            StringBuilder sb = new StringBuilder();
            int listed = _complexTypesListed.Count;
            XmlNodeList childList = GetChildNodes(node);
            if (childList != null)
            {
                foreach (XmlNode child in childList)
                {
                    XmlAttribute nameAttribute = child.Attributes["name"];
                    if (nameAttribute != null)
                    {
                        // 4 blanks per level: children at level 2 get 8 blanks and grandchildren
                        // get 12.
                        String blanks = new String(' ', level * 4);

                        sb.Append(blanks).
                            Append(nameAttribute.Value).
                            Append(' ', 4).
                            Append(Environment.NewLine);
                    }

                    // Recursion also runs for unnamed children, so their named descendants still
                    // appear, one level deeper.
                    sb.Append(GetChildElementsAsString(child, level + 1));
                }
            }
            _complexTypesListed.RemoveRange(listed, _complexTypesListed.Count - listed);
            return sb;
        }

        /// <summary>
        /// Returns all child nodes of the given element node.
        /// </summary>
        /// <param name="node">Node to look for childs.</param>
        /// <returns>List of child nodes or null, if no childs are available.</returns>
        private XmlNodeList GetChildNodes(XmlNode node)
        {
            if (node == null)
            {
                return null;
            }

            // Element children sit one wrapper below "childs". The complexType named on the node
            // is searched only when the node has no children of its own, so a node with both shows
            // only its own.
            XmlNodeList childList = node.SelectNodes("./childs/*/element");
            if (childList == null || childList.Count == 0)
            {
                XmlAttribute complexType = node.Attributes["complexType"];
                if (complexType != null && !_complexTypesListed.Contains(complexType.Value))
                {
                    _complexTypesListed.Add(complexType.Value);
                    // The complexType is looked up only among the direct children of the document
                    // element.
                    XmlNode complexTypeNode = _xmlDocument.DocumentElement.SelectSingleNode("./complexType[@name='" + complexType.Value + "']");
                    if (complexTypeNode != null)
                    {
                        childList = complexTypeNode.SelectNodes("./childs/*/element");
                    }
                }
            }

            return childList;
        }
    }
}
