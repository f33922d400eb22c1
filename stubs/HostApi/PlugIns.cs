// Stand-in for the CAD host program's plug-in, command and user-interface API, and for the Eto
// platform that comes with the host: a headless platform whose handlers keep property values. The
// Call... methods are what the host does when it loads a plug-in or runs a command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Render;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        static PlugIn()
        {
            Rhino.UI.HeadlessPlatform.Initialize();
        }

        public Guid Id => GetType().GUID;
        public PersistentSettings Settings { get; } = new PersistentSettings();
        public Assembly Assembly => GetType().Assembly;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        public LoadReturnCode CallOnLoad(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }
    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        public Result CallRunCommand(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.UI
{
    public enum ShowPanelReason { Show, ShowOnDeactivate }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public class LocalizeStringPair
    {
        public LocalizeStringPair(string english, string local) { English = english; Local = local; }
        public string English { get; }
        public string Local { get; }
    }

    public static class Panels
    {
        static readonly Dictionary<Guid, (Type type, string caption)> registered = new Dictionary<Guid, (Type, string)>();

        public static void RegisterPanel(Rhino.PlugIns.PlugIn plugin, Type panelType, string caption, object icon)
        {
            registered[panelType.GUID] = (panelType, caption);
        }

        public static IReadOnlyDictionary<Guid, string> RegisteredPanels => registered.ToDictionary(p => p.Key, p => p.Value.caption);

        /// <summary>Makes the panel and shows it for the document, as the host does when it opens a panel.</summary>
        public static object OpenPanel(Guid panelId, uint documentSerialNumber)
        {
            var panel = Activator.CreateInstance(registered[panelId].type);
            (panel as IPanel)?.PanelShown(documentSerialNumber, ShowPanelReason.Show);
            return panel;
        }
    }

    /// <summary>
    /// The headless Eto platform: one handler, made with DispatchProxy, for every Eto handler
    /// interface. It keeps what is set on its properties and returns defaults for the rest.
    /// </summary>
    public class HeadlessPlatform : Eto.Platform
    {
        public override string ID => "Headless";

        public static void Initialize()
        {
            if (Eto.Platform.Instance != null)
                return;
            var platform = new HeadlessPlatform();
            foreach (var type in typeof(Eto.Platform).Assembly.GetTypes())
                if (type.IsInterface && type.Name == "IHandler" && typeof(Eto.Widget.IHandler).IsAssignableFrom(type))
                {
                    var handlerType = type;
                    platform.Add(type, () => DispatchProxy.Create(handlerType, typeof(Handler)));
                }
            Eto.Platform.Initialize(platform);
        }

        public class Handler : DispatchProxy
        {
            readonly Dictionary<string, object> values = new Dictionary<string, object>();

            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name.StartsWith("set_") && args.Length == 1)
                {
                    values[method.Name.Substring(4)] = args[0];
                    return null;
                }
                if (method.Name.StartsWith("get_") && args.Length == 0 && values.TryGetValue(method.Name.Substring(4), out var value))
                    return value;
                var type = method.ReturnType;
                return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
        }
    }
}

namespace Rhino.UI.Controls
{
    public enum PropertyUI { Default, ComboBox, CheckBox, Slider }

    public interface ICollapsibleSection
    {
        LocalizeStringPair Caption { get; }
        int SectionHeight { get; }
    }

    /// <summary>An Eto panel shown as a section of a content editor, given the contents it edits.</summary>
    public abstract class EtoCollapsibleSection : Eto.Forms.Panel, ICollapsibleSection
    {
        public abstract LocalizeStringPair Caption { get; }
        public abstract int SectionHeight { get; }
        public RenderContent[] SelectedContent { get; private set; } = new RenderContent[0];

        protected virtual void OnDisplayData() { }

        public void CallDisplayData(RenderContent[] contents)
        {
            SelectedContent = contents;
            OnDisplayData();
        }
    }

    /// <summary>A section the host builds from the fields of the given section id.</summary>
    public class AutomaticSection : ICollapsibleSection
    {
        public AutomaticSection(string caption, int sectionId) { Caption = new LocalizeStringPair(caption, caption); SectionId = sectionId; }
        public LocalizeStringPair Caption { get; }
        public int SectionId { get; }
        public int SectionHeight => 0;
    }
}
