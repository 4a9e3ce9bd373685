// Stand-in for Visual Studio (host): Microsoft.VisualStudio.Shell's Package, DialogPage,
// ToolWindowPane and the package registration attributes, with the real SDK's member names. A
// package is sited by the stand-in host (Ide.SitePackage), which then calls its Initialize; its
// services are the host's. Registration attributes are only recorded (read back by reflection).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell
{
    public abstract partial class Package : IServiceProvider
    {
        private IServiceProvider _site;
        private readonly Dictionary<Type, DialogPage> _dialogPages = new Dictionary<Type, DialogPage>();
        private readonly Dictionary<string, ToolWindowPane> _toolWindows = new Dictionary<string, ToolWindowPane>();

        protected virtual void Initialize() { }

        protected object GetService(Type serviceType)
        {
            return _site == null ? null : _site.GetService(serviceType);
        }

        object IServiceProvider.GetService(Type serviceType) { return GetService(serviceType); }

        public static object GetGlobalService(Type serviceType)
        {
            return StandIn.Ide.Current == null ? null : StandIn.Ide.Current.GetService(serviceType);
        }

        /// <summary>One page per type; its values are loaded from the user's settings when first asked for.</summary>
        protected DialogPage GetDialogPage(Type dialogPageType)
        {
            lock (_dialogPages)
            {
                DialogPage page;
                if (!_dialogPages.TryGetValue(dialogPageType, out page))
                {
                    page = (DialogPage)Activator.CreateInstance(dialogPageType);
                    page.LoadSettingsFromStorage();
                    _dialogPages[dialogPageType] = page;
                }
                return page;
            }
        }

        public ToolWindowPane FindToolWindow(Type toolWindowType, int id, bool create)
        {
            ToolWindowPane pane;
            string key = toolWindowType.FullName + "#" + id;
            lock (_toolWindows)
            {
                if (_toolWindows.TryGetValue(key, out pane) || !create)
                    return pane;
                pane = (ToolWindowPane)Activator.CreateInstance(toolWindowType);
                pane.Package = this;
                pane.Frame = new WindowFrame(pane);
                _toolWindows[key] = pane;
            }
            pane.OnToolWindowCreated();
            if (StandIn.Ide.Current != null)
                StandIn.Ide.Current.RaiseToolWindowCreated(pane);
            return pane;
        }

        // host's side
        /// <summary>Sites the package and calls its Initialize, as the IDE does when it loads a package.</summary>
        public int SetSite(IServiceProvider serviceProvider)
        {
            _site = serviceProvider;
            Initialize();
            return VSConstants.S_OK;
        }

        /// <summary>The option page of a type, for the host's Tools > Options.</summary>
        public DialogPage GetOptionPage(Type dialogPageType) { return GetDialogPage(dialogPageType); }
    }

    /// <summary>
    /// An options page: its public read/write properties are its settings, kept (as invariant
    /// strings) in a file per page type under StandIn.Ide.SettingsFolder.
    /// </summary>
    public partial class DialogPage : Component
    {
        public virtual object AutomationObject { get { return this; } }

        private string SettingsFile
        {
            get { return Path.Combine(StandIn.Ide.SettingsFolder, GetType().FullName + ".xml"); }
        }

        private IEnumerable<PropertyDescriptor> Settings
        {
            get
            {
                return TypeDescriptor.GetProperties(AutomationObject).Cast<PropertyDescriptor>()
                    .Where(p => !p.IsReadOnly && p.IsBrowsable && p.Converter.CanConvertFrom(typeof(string)));
            }
        }

        public virtual void LoadSettingsFromStorage()
        {
            if (!File.Exists(SettingsFile))
                return;
            XElement root = XElement.Load(SettingsFile);
            foreach (PropertyDescriptor property in Settings)
            {
                XElement value = root.Element(property.Name);
                if (value != null)
                {
                    try { property.SetValue(AutomationObject, property.Converter.ConvertFromInvariantString(value.Value)); }
                    catch (Exception) { }
                }
            }
        }

        public virtual void SaveSettingsToStorage()
        {
            Directory.CreateDirectory(StandIn.Ide.SettingsFolder);
            new XElement("Settings", Settings.Select(p =>
                new XElement(p.Name, p.Converter.ConvertToInvariantString(p.GetValue(AutomationObject)) ?? "")))
                .Save(SettingsFile);
        }
    }

    public partial class WindowPane : IDisposable
    {
        /// <summary>Windows Forms content of the pane (Window returns it when it is a control).</summary>
        public object Content { get; set; }

        public virtual IWin32Window Window { get { return Content as IWin32Window; } }

        public virtual void Dispose() { }
    }

    public partial class ToolWindowPane : WindowPane
    {
        public ToolWindowPane() { }

        public ToolWindowPane(IServiceProvider provider) { }

        public string Caption { get; set; }

        /// <summary>The IVsWindowFrame the IDE made for the pane.</summary>
        public object Frame { get; set; }

        public object Package { get; set; }

        public virtual void OnToolWindowCreated() { }
    }

    public enum VsDockStyle
    {
        none = 0,
        MDI = 1,
        Float = 2,
        Linked = 4,
        Tabbed = 8,
        AlwaysFloat = 16,
    }

    public abstract partial class RegistrationAttribute : Attribute { }

    // The registration attributes: Visual Studio reads them when the package is installed; the
    // stand-in only keeps them (ProvideOptionPage and ProvideToolWindow tell the host what to show).
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class PackageRegistrationAttribute : RegistrationAttribute
    {
        public bool UseManagedResourcesOnly { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class InstalledProductRegistrationAttribute : RegistrationAttribute
    {
        public InstalledProductRegistrationAttribute(string productName, string productDetails, string productId) { }

        public short IconResourceID { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class ProvideLoadKeyAttribute : RegistrationAttribute
    {
        public ProvideLoadKeyAttribute(string minimumEdition, string productVersion, string productName, string companyName, short resourceId) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ProvideMenuResourceAttribute : RegistrationAttribute
    {
        public ProvideMenuResourceAttribute(short resourceID, int version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class ProvideToolWindowAttribute : RegistrationAttribute
    {
        public ProvideToolWindowAttribute(Type toolType) { ToolType = toolType; }

        public Type ToolType { get; private set; }
        public VsDockStyle Style { get; set; }
        public string Window { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class ProvideOptionPageAttribute : RegistrationAttribute
    {
        public ProvideOptionPageAttribute(Type pageType, string categoryName, string pageName, short categoryResourceID, short pageNameResourceID, bool supportsAutomation)
        {
            PageType = pageType;
            CategoryName = categoryName;
            PageName = pageName;
        }

        public Type PageType { get; private set; }
        public string CategoryName { get; private set; }
        public string PageName { get; private set; }
    }
}

namespace Microsoft.VisualStudio.Shell.Interop
{
    public interface IVsWindowFrame
    {
        int Show();
        int Hide();
    }

    /// <summary>The stand-in's frame of a tool window: Show/Hide go to the host's hooks.</summary>
    public partial class WindowFrame : IVsWindowFrame
    {
        public WindowFrame(Microsoft.VisualStudio.Shell.ToolWindowPane pane) { Pane = pane; }

        public Microsoft.VisualStudio.Shell.ToolWindowPane Pane { get; private set; }

        public int Show()
        {
            if (StandIn.Ide.Current != null)
                StandIn.Ide.Current.RaiseToolWindowShown(Pane);
            return VSConstants.S_OK;
        }

        public int Hide()
        {
            return VSConstants.S_OK;
        }
    }
}
