/*
 * Extends a WPF TreeViewItem with the data the XML editor attaches to one tree node: its element
 * name and path, flags and indices from the schema, the linked config and XInclude nodes,
 * attributes, a details control and a menu item. Schema-key objects are grouped by key in a
 * Hashtable through Add2SchemaKeyValues. For root items, Addition and AdditionFull encode their
 * text and add an xsi namespace declaration where it is needed, so IsRoot must be set before
 * either is assigned. AdditionFull is the only property that raises PropertyChanged.
 */
using System;
using System.Windows.Controls;
using System.Xml;
using System.Collections;
using System.ComponentModel;
using valsafen.xml.editor.usercontrols;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace valsafen.xml.editor
{
    public class XETreeViewItem : TreeViewItem, INotifyPropertyChanged
    {
        public XETreeViewItem()
            : base()
        {
        }

        /// <summary>
        /// Runs when the garbage collector finalizes the item and passes the item and its element
        /// name to XEUtils.DebugDestruct.
        /// </summary>
        ~XETreeViewItem()
        {
            XEUtils.DebugDestruct(this, _elementName);
        }

        /// <summary>
        /// Groups objects by key. A null obj is ignored, and nothing is created for its key. The
        /// first object for a key creates a new collection. Later ones are appended, and duplicates
        /// are kept. For example, adding a and then b under "k" leaves one collection [a, b] under
        /// "k". HasSchemaKeyValues is not changed here.
        /// </summary>
        public void Add2SchemaKeyValues(string key, XEObject obj)
        {
            if (obj == null)
            {
                return;
            }

            ObservableCollection<XEObject> ocXEO;
            if (_schemaKeyValues.ContainsKey(key))
            {
                ocXEO = (ObservableCollection<XEObject>)_schemaKeyValues[key];
                ocXEO.Add(obj);
                _schemaKeyValues[key] = ocXEO;
            }
            else
            {
                ocXEO = new ObservableCollection<XEObject>();
                ocXEO.Add(obj);
                _schemaKeyValues.Add(key, ocXEO);
            }
        }

        public string Icon
        {
            get { return _icon; }
            set { _icon = value; }
        }

        /// <summary>
        /// A separate flag that callers set themselves. It does not follow the contents of
        /// SchemaKeyValues.
        /// </summary>
        public bool HasSchemaKeyValues
        {
            get { return _hasSchemaKeyValues; }
            set { _hasSchemaKeyValues = value; }
        }

        /// <summary>
        /// For a root item the text goes through XEUtils.EncodeXmlName. If the encoded text starts
        /// with "xsi:nonamespaceschemalocation", compared case-insensitively, the xmlns:xsi
        /// declaration is appended so the xsi prefix is declared. A null value is stored as null.
        /// Other items store the value unchanged. Raises no PropertyChanged.
        /// </summary>
        public string Addition
        {
            get { return _addition; }
            set
            {
                if (IsRoot)
                {
                    if (value != null)
                    {
                        string sValue = XEUtils.EncodeXmlName(value);
                        if (sValue.ToLower().StartsWith("xsi:nonamespaceschemalocation"))
                        {
                            sValue = sValue + " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";
                        }
                        _addition = sValue;
                    }
                    else
                    {
                        _addition = null;
                    }
                }
                else
                {
                    _addition = value;
                }
            }
        }

        /// <summary>
        /// Applies the same root encoding and xsi rule as Addition. Unlike Addition, it raises
        /// PropertyChanged("AdditionFull") after every assignment, including null.
        /// </summary>
        public string AdditionFull
        {
            get { return _additionFull; }
            set {
                if (IsRoot)
                {
                    if (value != null)
                    {
                        string sValue = XEUtils.EncodeXmlName(value);
                        if (sValue.ToLower().StartsWith("xsi:nonamespaceschemalocation"))
                        {
                            sValue = sValue + " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";
                        }
                        _additionFull = sValue;
                    }
                    else
                    {
                        _additionFull = null;
                    }
                }
                else
                {
                    _additionFull = value;
                }
                OnPropertyChanged("AdditionFull");
            }
        }

        public string ElementName
        {
            get { return _elementName; }
            set { _elementName = value; }
        }

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public bool IsCut
        {
            get { return _isCut; }
            set { _isCut = value; }
        }

        public int BlockIndex
        {
            get { return _blockIndex; }
            set { _blockIndex = value; }
        }

        public int ElementChildIndex
        {
            get { return _elementChildIndex; }
            set { _elementChildIndex = value; }
        }

        public bool IsSequence
        {
            get { return _isSequence; }
            set { _isSequence = value; }
        }

        public bool IsChoice
        {
            get { return _isChoice; }
            set { _isChoice = value; }
        }

        public bool IsUnbounded
        {
            get { return _isUnbounded; }
            set { _isUnbounded = value; }
        }

        public XEMenuItem MIChilds
        {
            get { return _miChilds; }
            set { _miChilds = value; }
        }

        public UCDetails ucDetails
        {
            get
            {
                return _ucDetails;
            }
            set
            {
                _ucDetails = value;
            }
        }
        
        public XmlNode ConfigNode
        {
            get { return _configNode; }
            set { _configNode = value; }
        }

        public XmlNode XIncludeNode
        {
            get { return _xIncludeNode; }
            set { _xIncludeNode = value; }
        }

        public bool IsXInclude
        {
            get { return _isXinclude; }
            set { _isXinclude = value; }
        }

        /// <summary>
        /// Null until a caller assigns a dictionary.
        /// </summary>
        public Dictionary<string, string> XmlAttributes
        {
            get { return _xmlAttributes; }
            set { _xmlAttributes = value; }
        }

        /// <summary>
        /// Read by the Addition and AdditionFull setters at the moment they are assigned. Changing
        /// it later does not re-encode values already stored.
        /// </summary>
        public bool IsRoot
        {
            get;
            set;
        }

        /// <summary>
        /// Has no setter, so callers share this one Hashtable and change it through
        /// Add2SchemaKeyValues or directly.
        /// </summary>
        public Hashtable SchemaKeyValues
        {
            get { return _schemaKeyValues; }
        }
        
        public int ChoiceIndex
        {
            get { return _choiceIndex; }
            set { _choiceIndex = value; }
        }

        public int ChoiceIndexNext
        {
            get { return _choiceIndexNext; }
            set { _choiceIndexNext = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void XETreeViewItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            XETreeViewItem xetvi = (XETreeViewItem)sender;
            if (e.PropertyName.Equals("AdditionFull")) 
            {                
            }
        }

        private string _icon;
        private string _elementName;
        private string _addition;
        private string _additionFull;
        private string _path;
        private bool _isCut;
        private bool _isSequence;
        private bool _isChoice;
        /// <summary>
        /// Defaults match XEObject: unbounded is true, and every index stays -1 until assigned.
        /// </summary>
        private bool _isUnbounded = true;
        private int _blockIndex = -1;
        private int _elementChildIndex = -1;
        private int _choiceIndex = -1;
        private int _choiceIndexNext = -1;
        private XEMenuItem _miChilds;
        private UCDetails _ucDetails;
        private XmlNode _configNode;
        private XmlNode _xIncludeNode;
        private bool _isXinclude;
        private Dictionary<string, string> _xmlAttributes;
        /// <summary>
        /// Keys are the strings given to Add2SchemaKeyValues. Each value is an
        /// ObservableCollection&lt;XEObject&gt;, which callers must cast when reading.
        /// </summary>
        private Hashtable _schemaKeyValues = new Hashtable();
        private bool _hasSchemaKeyValues;
    }
}
