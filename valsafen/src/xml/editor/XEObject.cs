/*
 * Holds the editing state of one schema-driven XML item, such as its name, type, entered value,
 * default, flags from the schema and the XML node it belongs under, as a bindable object. Nearly
 * every member is a plain stored property with no notification. InputValue is the only one that
 * raises PropertyChanged, and the constructor subscribes the object's own handler to that event.
 * ParentName and the two button visibilities are worked out on each read rather than stored.
 */
using System.Windows.Media;
using System.Windows;
using System.Xml;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace valsafen.xml.editor
{
    public class XEObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The id is fixed here and has no setter afterwards. IsSchemaKey starts false and must be
        /// set later. The self-subscription means every InputValue change also reaches
        /// XEObject_PropertyChanged.
        /// </summary>
        public XEObject(string id, XmlNode parent)
        {
            _id = id;
            _isSchemaKey = false;
            _parent = parent;

            this.PropertyChanged += new PropertyChangedEventHandler(XEObject_PropertyChanged);
        }

        private void XEObject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            XEObject xeo = (XEObject)sender;

            if (e.PropertyName.Equals("InputValue"))
            {
                if (xeo.IsSchemaKey)
                {
                }
            }
        }

        /// <summary>
        /// Because the constructor subscribes the object's own handler, the event always has at
        /// least that listener when this runs.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string ID
        {
            get { return _id; }
        }

        public string SchemaKey
        {
            get { return _schemaKey; }
            set { _schemaKey = value; }
        }

        public bool IsSchemaKey
        {
            get { return _isSchemaKey; }
            set { _isSchemaKey = value; }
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

        /// <summary>
        /// Worked out on every read from IsVisible: Visible when it is true, Collapsed otherwise.
        /// ButtonChildDownVisibility uses the same rule, so both buttons always show or hide
        /// together. Changing IsVisible raises no notification, so a binding only sees the new
        /// value when it re-reads.
        /// </summary>
        public System.Windows.Visibility ButtonChildUpVisibility
        {
            get{
                if (_isVisible)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        public System.Windows.Visibility ButtonChildDownVisibility
        {
            get
            {
                if (_isVisible)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public object Input
        {
            get { return _input; }
            set { _input = value; }
        }

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged. Starts as
        /// an empty string rather than null.
        /// </summary>
        public string InputValue
        {
            get { return _inputValue; }
            set { 
                _inputValue = value;
                OnPropertyChanged("InputValue");                
            }
        }

        public string DefaultValue
        {
            get { return _defaultValue; }
            set { _defaultValue = value; }
        }

        public bool IsRequired
        {
            get { return _isRequired; }
            set { _isRequired = value; }
        }

        public bool HasCDATA
        {
            get { return _hasCDATA; }
            set { _hasCDATA = value; }
        }

        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        /// <summary>
        /// Returns the instance itself, so a property path can refer to the whole object.
        /// </summary>
        public XEObject Self
        {
            get { return this; }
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

        public bool IsVisible
        {
            get { return _isVisible; }
            set { _isVisible = value; }
        }

        public string Addition
        {
            get { return _addition; }
            set { _addition = value; }
        }

        public string AdditionFull
        {
            get { return _additionFull; }
            set { _additionFull = value; }
        }

        public XmlNode Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        /// <summary>
        /// Reads the "name" attribute of the parent XML node. A parent with name="order" gives
        /// "order". A null parent, or a parent without that attribute, gives an empty string
        /// instead of null.
        /// </summary>
        public string ParentName
        {
            get { 
                if(_parent != null && _parent.Attributes["name"] != null){
                    return _parent.Attributes["name"].Value;
                }
                return "";
            }
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public System.Windows.Media.Brush Foreground
        {
            get { return _foreground; }
            set { _foreground = value; }
        }

        /// <summary>
        /// Auto-property that stays null until assigned.
        /// </summary>
        public object ToolTip
        {
            get;
            set;
        }

        /// <summary>
        /// Starts as an empty collection, so it is non-null unless a caller assigns null.
        /// </summary>
        public ObservableCollection<XETreeViewItem> SchemaKeyValueChilds
        {
            get { return _schemaKeyValueChilds; }
            set { _schemaKeyValueChilds = value; }
        }

        private object _input;
        private string _inputValue = "";
        private string _defaultValue;
        private string _name;
        private bool _isRequired;
        private bool _hasCDATA;
        private object _tag;
        private bool _isSequence;
        private bool _isChoice;
        /// <summary>
        /// Unbounded is assumed until set otherwise. Both indices stay -1 until a caller assigns
        /// them.
        /// </summary>
        private bool _isUnbounded = true;
        private int _blockIndex = -1;
        private int _elementChildIndex = -1;
        private bool _isVisible;
        private string _description = "";
        private string _addition = "";
        private string _additionFull = "";
        private XmlNode _parent;
        private string _type = "";
        private string _id;
        private string _schemaKey;
        private bool _isSchemaKey;
        private Brush _foreground;
        private ObservableCollection<XETreeViewItem> _schemaKeyValueChilds = new ObservableCollection<XETreeViewItem>();
    }
}
