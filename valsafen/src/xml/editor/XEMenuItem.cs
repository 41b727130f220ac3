using System;
using System.Windows.Controls;
using valsafen.util;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Windows.Data;

namespace valsafen.xml.editor
{
    /// <summary>
    /// The XEMenuItem object for the element-strip
    /// </summary>
    public class XEMenuItem : MenuItem
    {
        /// <summary>
        /// A xs_choice element too. Then must use 2 lists sequenceChoiceChilds.
        /// </summary>
        private ObservableCollection<ObservableCollection<string>> _sequenceChoiceChilds;

        /// <summary>
        /// Constructor
        /// </summary>
        public XEMenuItem()
        {
            // Each inner list holds the child names of one sequence or choice block.
            _sequenceChoiceChilds = new ObservableCollection<ObservableCollection<string>>();

            // The help icon needs Description, which is set after construction, so it is created
            // when the item is loaded.
            this.Loaded += new System.Windows.RoutedEventHandler(XEMenuItem_Loaded);
        }


        private void XEMenuItem_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            CreateHelpIcon();
            e.Handled = true;
        }

        /// <summary>
        /// CreateHelpIcon
        /// </summary>
        public void CreateHelpIcon()
        {
            // No help icon is shown for an item without a description; an existing TextBlock icon
            // is kept, so loading the item again never adds a second one.
            if (string.IsNullOrEmpty(Description))
            {
                return;
            }
            if (Icon is TextBlock)
            {
                return;
            }
            TextBlock tb = new TextBlock();
            tb.Foreground = (System.Windows.Media.Brush)(new System.Windows.Media.BrushConverter().ConvertFrom("#000000"));
            tb.FontSize = 7;
            tb.Text = "?";
            tb.Cursor = System.Windows.Input.Cursors.Help;
            tb.IsEnabled = true;

            FlowDocumentScrollViewer fdsv = new FlowDocumentScrollViewer();
            fdsv.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;

            Binding myBinding = new Binding();
            // The description is bound as HTML and turned into a flow document, which must exist
            // before its font is set below.
            myBinding.Source = Description;
            myBinding.Converter = new XEHTML2FlowDocumentConverter();

            fdsv.SetBinding(FlowDocumentScrollViewer.DocumentProperty, myBinding);

            fdsv.Document.FontSize = 12;
            fdsv.Document.FontFamily = new System.Windows.Media.FontFamily("Arial");

            tb.ToolTip = fdsv;
            ToolTipService.SetShowOnDisabled(tb, true); // to show a tool tip even when the button is disabled
            // Time in milliseconds, so the help tooltip stays open for 20 seconds.
            ToolTipService.SetShowDuration(tb, XEUtils.TOOLTIP_DURATION); // duration to show the tool tip
            Icon = tb;
        }

        #region Properties
        /// <summary>
        /// SequenceChoiceChilds
        /// </summary>
        public ObservableCollection<ObservableCollection<string>> SequenceChoiceChilds
        {
            get { return _sequenceChoiceChilds; }
            set { _sequenceChoiceChilds = value; }
        }

        private string _description = "";
        /// <summary>
        /// Description
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        private string _elementName;
        /// <summary>
        /// current element name
        /// </summary>
        public string ElementName
        {
            get { return _elementName; }
            set { _elementName = value; }
        }


        /// <summary>
        /// -1 means the item is not placed in any block.
        /// </summary>
        private int _blockIndex = -1;
        /// <summary>
        /// index of choice or sequence
        /// </summary>
        public int BlockIndex
        {
            get { return _blockIndex; }
            set { _blockIndex = value; }
        }

        private int _elementChildIndex = -1;
        /// <summary>
        /// index in choice or sequence
        /// </summary>
        public int ElementChildIndex
        {
            get { return _elementChildIndex; }
            set { _elementChildIndex = value; }
        }

        private string _elementNameBefore;
        /// <summary>
        /// name of previous element
        /// </summary>
        public string ElementNameBefore
        {
            get { return _elementNameBefore; }
            set { _elementNameBefore = value; }
        }

        private string _elementNameAfter;
        /// <summary>
        /// name of next element
        /// </summary>
        public string ElementNameAfter
        {
            get { return _elementNameAfter; }
            set { _elementNameAfter = value; }
        }

        /// <summary>
        /// Occurrence values are kept as schema text, so "unbounded" is a possible value.
        /// </summary>
        private string _minOccurs = "1";
        /// <summary>
        /// minOccurs attribute of current element
        /// </summary>
        public string MinOccurs
        {
            get { return _minOccurs; }
            set { _minOccurs = value; }
        }

        private string _maxOccurs = "1";
        /// <summary>
        /// maxOccurs attribute of current element
        /// </summary>
        public string MaxOccurs
        {
            get { return _maxOccurs; }
            set { _maxOccurs = value; }
        }

        private bool _isSequence = false;
        /// <summary>
        /// true if there is a xs:sequence node
        /// </summary>
        public bool IsSequence
        {
            get { return _isSequence; }
            set { _isSequence = value; }
        }

        private bool _isChoice = false;
        /// <summary>
        /// true if there is a xs:choice node
        /// </summary>
        public bool IsChoice
        {
            get { return _isChoice; }
            set { _isChoice = value; }
        }

        private bool _isUnbounded = true;
        /// <summary>
        /// true if maxOccurs is unbounded
        /// </summary>
        public bool IsUnbounded
        {
            get { return _isUnbounded; }
            set { _isUnbounded = value; }
        }

        private bool _parentXSDElementIsSequence = false;
        /// <summary>
        /// true if _parentXSDElementIsSequence
        /// </summary>
        public bool ParentXSDElementIsSequence
        {
            get { return _parentXSDElementIsSequence; }
            set { _parentXSDElementIsSequence = value; }
        }

        private bool _parentXSDElementIsChoice = false;
        /// <summary>
        /// true if _parentXSDElementIsChoice
        /// </summary>
        public bool ParentXSDElementIsChoice
        {
            get { return _parentXSDElementIsChoice; }
            set { _parentXSDElementIsChoice = value; }
        }

        private int _parentXSDElementBlockIndex = -1;
        /// <summary>
        /// _parentXSDElementBlockIndex
        /// </summary>
        public int ParentXSDElementBlockIndex
        {
            get { return _parentXSDElementBlockIndex; }
            set { _parentXSDElementBlockIndex = value; }
        }

        private string _parentXSDElementMinOccurs = "1";
        /// <summary>
        /// _parentXSDElementMinOccurs
        /// </summary>
        public string ParentXSDElementMinOccurs
        {
            get { return _parentXSDElementMinOccurs; }
            set { _parentXSDElementMinOccurs = value; }
        }

        private string _parentXSDElementMaxOccurs = "1";
        /// <summary>
        /// _parentXSDElementMaxOccurs
        /// </summary>
        public string ParentXSDElementMaxOccurs
        {
            get { return _parentXSDElementMaxOccurs; }
            set { _parentXSDElementMaxOccurs = value; }
        }


        private int _choiceIndex = -1;
        /// <summary>
        /// used for xs:choices of same BlockIndex starting with 0
        /// </summary>
        public int ChoiceIndex
        {
            get { return _choiceIndex; }
            set { _choiceIndex = value; }
        }

        private int _choiceIndexNext = -1;
        /// <summary>
        /// used for xs:choices of same BlockIndex starting with 0
        /// </summary>
        public int ChoiceIndexNext
        {
            get { return _choiceIndexNext; }
            set { _choiceIndexNext = value; }
        }
        #endregion
    }
}
