// Stand-in of the ArcGIS Pro SDK's framework API (the host is not available here): modules, buttons,
// dock panes, message boxes and the worker queue, with only the members the add-in calls.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace ArcGIS.Desktop.Framework
{
    using ArcGIS.Desktop.Framework.Contracts;

    public abstract class Module
    {
        protected virtual bool Initialize() => true;
        protected virtual bool CanUnload() => true;
        protected virtual void Uninitialize() { }
        internal bool Load() => Initialize();
        internal bool Unload() { if (!CanUnload()) return false; Uninitialize(); return true; }
    }

    /// <summary>The host's application object: reads Config.daml and creates what it declares.</summary>
    public static class FrameworkApplication
    {
        static readonly Dictionary<string, Module> modules = new();
        static readonly Dictionary<string, Type> types = new();

        public static DockPaneManager DockPaneManager { get; } = new();

        /// <summary>Reads an add-in's Config.daml beside its assembly and loads its modules.</summary>
        public static IReadOnlyList<string> LoadAddIn(string damlPath, System.Reflection.Assembly assembly)
        {
            var loaded = new List<string>();
            // The host has its project open, with its map view active, before add-ins load.
            _ = ArcGIS.Desktop.Core.Project.Current;
            foreach (var element in XDocument.Load(damlPath).Descendants())
            {
                var id = (string?)element.Attribute("id");
                var className = (string?)element.Attribute("className");
                if (id is null || className is null) continue;
                var type = assembly.GetType(className) ?? assembly.GetTypes().FirstOrDefault(t => t.Name == className)
                    ?? throw new TypeLoadException("Config.daml names a missing class: " + className);
                types[id] = type;
                if (element.Name.LocalName == "insertModule")
                {
                    var module = (Module)Activator.CreateInstance(type, true)!;
                    modules[id] = module;
                    if (!module.Load()) throw new InvalidOperationException("Module " + id + " did not initialize.");
                    loaded.Add(id);
                }
            }
            return loaded;
        }

        public static Module? FindModule(string id) => modules.GetValueOrDefault(id);

        /// <summary>Runs a button declared in Config.daml, as a click on the ribbon does.</summary>
        public static void Click(string id) => ((Button)Activator.CreateInstance(types[id], true)!).Click();

        internal static Type? TypeOf(string id) => types.GetValueOrDefault(id);

        /// <summary>Unloads every module, as the host does when it closes.</summary>
        public static void Close()
        {
            foreach (var module in modules.Values) module.Unload();
            modules.Clear();
        }
    }

    public sealed class DockPaneManager
    {
        readonly Dictionary<string, DockPane> panes = new();

        public DockPane? Find(string id)
        {
            if (panes.TryGetValue(id, out var pane)) return pane;
            if (FrameworkApplication.TypeOf(id) is not { } type) return null;
            return panes[id] = (DockPane)Activator.CreateInstance(type, true)!;
        }
    }

    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected virtual bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }
    }
}

namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class Button
    {
        protected virtual void OnClick() { }
        internal void Click() => OnClick();
    }

    public enum DockPaneState { Hidden, Docked, Floating }

    public abstract class DockPane : PropertyChangedBase
    {
        bool _visible;
        public bool IsFloating => DockState == DockPaneState.Floating;
        public DockPaneState DockState { get; private set; } = DockPaneState.Hidden;
        public bool IsVisible => _visible;

        public void Activate(bool focus = false)
        {
            DockState = DockPaneState.Docked;
            NotifyPropertyChanged(nameof(DockState));
            if (!_visible) { _visible = true; OnShow(true); }
        }

        public void Hide()
        {
            if (_visible) { _visible = false; OnShow(false); }
        }

        protected virtual void OnShow(bool isVisible) { }
    }
}

namespace ArcGIS.Desktop.Framework.Dialogs
{
    using System.Windows;

    /// <summary>No one answers here: the message goes to the console and the default button is taken.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageText, string caption = "", MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.OK)
        {
            Console.Error.WriteLine($"[{caption}] {messageText}");
            return defaultResult;
        }
    }
}

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    /// <summary>The host's worker queue: one thread, so queued work runs one item at a time.</summary>
    public static class QueuedTask
    {
        static readonly SemaphoreSlim queue = new(1, 1);

        public static Task<T> Run<T>(Func<T> work) => Task.Run(async () =>
        {
            await queue.WaitAsync();
            try { return work(); } finally { queue.Release(); }
        });

        public static Task Run(Action work) => Run<object?>(() => { work(); return null; });
    }
}

namespace ArcGIS.Desktop.Framework.Controls
{
    /// <summary>Marker of the SDK's controls namespace, which the pane's view imports.</summary>
    public abstract class ProWindow : System.Windows.Window { }
}
