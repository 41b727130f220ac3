using System.Linq;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace valsafen.xml.editor {
    /// <summary>
    /// Contract for add-ins. An empty ToolBarName, MenuBarName or ContextMenuName hides that entry,
    /// so a plugin can appear in any mix of toolbar, menu and context menu. Assembly,
    /// ExecutableNameWithoutExtension, IsEnabled, XmlFile and AppWindow have setters, so code
    /// outside the plugin can assign them. The other members are read-only. ProcessCurrentTabXml
    /// must accept a null doc, as its own summary allows.
    /// </summary>
    public interface IXEPlugin {
        /// <summary>Tool bar item name in the 'Plugins' sub tool bar. If its empty, it will not be in displayed in the toolbar menu.</summary>
        string ToolBarName { get; }
        /// <summary>Menu item name in the 'Plugins menu item. If its empty, it will not be in displayed in the application menu.</summary>
        string MenuBarName { get; }
        /// <summary>Context menu item name in the 'Plugins menu item. If its empty, it will not be in displayed in the application context menu.</summary>
        string ContextMenuName { get; }

        /// <summary>The assembly that contains the plugin module.</summary>
        Assembly Assembly { get; set; }

        /// <summary>The executable name without extension, aka, "peltatro.dll" = "peltatro"</summary>
        string ExecutableNameWithoutExtension { get; set; }

        /// <summary>Tool bar image.</summary>
        System.Windows.Controls.Image ToolBarImage { get; }
        /// <summary>Menu bar image.</summary>
        System.Windows.Controls.Image MenuBarImage { get; }
        /// <summary>Toolbar Image tooltip</summary>
        System.Windows.Controls.ToolTip ToolBarToolTip { get; }
        /// <summary>MenuBar Image tooltip</summary>
        System.Windows.Controls.ToolTip MenuBarToolTip { get; }

        /// <summary>If there is a menu item context menu item.</summary>
        System.Windows.Controls.MenuItem ContextMenuItem { get; }

        /// <summary>Indicates whether menu options are enabled.</summary>
        bool IsEnabled { get; set; }

        bool IsXmlTabDependent { get; }
        /// <summary>Currently opened xml file</summary>
        FileInfo XmlFile { get; set; }

        /// <summary>Main Application Window</summary>
        XEWindowMain AppWindow { get; set; }

        /// <summary>Processes the current active xml tab.</summary>
        /// <param name="isNew"></param>
        /// <param name="xml"></param>
        /// <param name="xsd"></param>
        /// <param name="doc">Can be null. Depend on if this is triggered from toolbar</param>
        void ProcessCurrentTabXml(bool isNew, FileInfo xml, string xsd, XmlDocument doc);

        /// <summary>Auto-save to process current tab xml</summary>
        /// <param name="xml"></param>
        /// <param name="xsd"></param>
        void AutosaveCurrentTabXml(FileInfo xml, string xsd);
    }
}
