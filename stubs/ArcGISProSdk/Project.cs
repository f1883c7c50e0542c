// Stand-in of the ArcGIS Pro SDK's project, map and layout API (the host is not available here):
// one open project holding maps, layers and layouts in memory, with only the members the add-in calls.
namespace ArcGIS.Desktop.Core
{
    using ArcGIS.Desktop.Mapping;

    public abstract class Item
    {
        protected Item(string name) => Name = name;
        public string Name { get; }
    }

    public sealed class Project
    {
        readonly List<Item> items = new();

        Project(string path)
        {
            Path = path;
            DefaultGeodatabasePath = System.IO.Path.ChangeExtension(path, ".gdb");
            var map = new Map("Mapa");
            items.Add(new MapProjectItem(map));
            // Unlike ArcGIS Pro, where MapView.Active is read-only and follows the view the user
            // has open, this stub sets it once, in the project's constructor, to a view of the
            // first map.
            MapView.Active = new MapView(map);
            // One plain layout; its two "Texto" elements share a name, as real layouts can.
            items.Add(new Layouts.LayoutProjectItem(new Layouts.Layout("Diseño",
                new Layouts.Element("Marco de mapa"), new Layouts.Element("Título"), new Layouts.Element("Leyenda"),
                new Layouts.Element("Texto"), new Layouts.Element("Texto"))));
        }

        /// <summary>The project open in the host; ARCGIS_PROJECT names its file.</summary>
        public static Project Current { get; } = new(System.IO.Path.GetFullPath(
            Environment.GetEnvironmentVariable("ARCGIS_PROJECT") ?? "Proyecto.aprx"));

        public string Path { get; }
        public string DefaultGeodatabasePath { get; }

        public IEnumerable<T> GetItems<T>() where T : Item => items.OfType<T>().ToArray();

        public void AddItem(Item item) => items.Add(item);
    }
}

namespace ArcGIS.Desktop.Mapping
{
    using ArcGIS.Desktop.Core;
    using ArcGIS.Desktop.Layouts;

    public sealed class MapProjectItem : Item
    {
        readonly Map map;
        public MapProjectItem(Map map) : base(map.Name) => this.map = map;
        public Map GetMap() => map;
    }

    public sealed class Map
    {
        internal readonly List<Layer> layers = new();
        public Map(string name) => Name = name;
        public string Name { get; }
        public IReadOnlyList<Layer> GetLayersAsFlattenedList() => layers.ToArray();
        public void RemoveLayer(Layer layer) => layers.Remove(layer);
    }

    public class Layer
    {
        internal Layer(string name, Uri path) { Name = name; Path = path; }
        public string Name { get; }
        public Uri Path { get; }
        public Uri GetPath() => Path;
    }

    public sealed class MapView
    {
        public MapView(Map map) => Map = map;
        public static MapView? Active { get; set; }
        public Map Map { get; }
    }

    /// <summary>Adds a layer for a data file; the file must exist.</summary>
    public sealed class LayerFactory
    {
        public static LayerFactory Instance { get; } = new();

        public Layer CreateLayer(Uri dataUri, Map map, int index = -1, string? layerName = null)
        {
            // ArcGIS Pro requires CreateLayer to run on its worker thread and throws
            // CalledOnWrongThreadException anywhere else; this stub runs on any thread.
            if (!File.Exists(dataUri.LocalPath) && !Directory.Exists(dataUri.LocalPath))
                throw new FileNotFoundException("No data at " + dataUri.LocalPath);
            var layer = new Layer(layerName ?? System.IO.Path.GetFileNameWithoutExtension(dataUri.LocalPath), dataUri);
            map.layers.Insert(index < 0 || index > map.layers.Count ? map.layers.Count : index, layer);
            return layer;
        }
    }

    public interface IElementContainer
    {
        IReadOnlyList<Element> GetFlattenedElements();
        IReadOnlyList<Element> GetSelectedElements();
        void SelectElements(IEnumerable<string> names, bool includeGroups, bool recursive);
        void UnselectElements(IEnumerable<string> names, bool includeGroups, bool recursive);
    }
}

namespace ArcGIS.Desktop.Layouts
{
    using ArcGIS.Desktop.Core;
    using ArcGIS.Desktop.Mapping;

    public sealed class Element
    {
        public Element(string name, params Element[] children) { Name = name; Children = children; }
        public string Name { get; }
        public IReadOnlyList<Element> Children { get; }
        public bool IsSelected { get; internal set; }
        internal IEnumerable<Element> Flatten() => Children.SelectMany(c => c.Flatten()).Prepend(this);
    }

    public sealed class Layout : IElementContainer
    {
        readonly Element[] elements;
        public Layout(string name, params Element[] elements) { Name = name; this.elements = elements; }
        public string Name { get; }
        public IReadOnlyList<Element> GetFlattenedElements() => elements.SelectMany(e => e.Flatten()).ToArray();
        public IReadOnlyList<Element> GetSelectedElements() => GetFlattenedElements().Where(e => e.IsSelected).ToArray();
        public void SelectElements(IEnumerable<string> names, bool includeGroups, bool recursive) => Mark(names, true);
        public void UnselectElements(IEnumerable<string> names, bool includeGroups, bool recursive) => Mark(names, false);

        void Mark(IEnumerable<string> names, bool selected)
        {
            var set = names.ToHashSet();
            foreach (var element in GetFlattenedElements().Where(e => set.Contains(e.Name))) element.IsSelected = selected;
        }
    }

    public sealed class LayoutProjectItem : Item
    {
        readonly Layout layout;
        public LayoutProjectItem(Layout layout) : base(layout.Name) => this.layout = layout;
        public Layout GetLayout() => layout;
    }
}
