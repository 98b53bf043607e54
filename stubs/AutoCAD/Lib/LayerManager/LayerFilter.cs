// Stand-in for the CAD host's layer filter tree (Autodesk.AutoCAD.LayerManager): the tree of a
// drawing has the host's two built-in filters, "All" at the root and "All Used Layers" nested in
// it; the stand-in keeps no user-defined filters.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.LayerManager
{
    public partial class LayerFilter
    {
        public string Name { get; set; } = "";
        public string FilterExpression { get; set; } = "";
        public bool IsIdFilter { get; protected set; }
        public bool IsProxy => false;
        public bool AllowNested => true;
        public LayerFilterCollection NestedFilters { get; } = new LayerFilterCollection();
    }

    public partial class LayerFilterCollection : System.Collections.ObjectModel.Collection<LayerFilter> { }

    public partial class LayerFilterTree
    {
        public LayerFilterTree(LayerFilter root, LayerFilter current) { Root = root; Current = current; }
        public LayerFilter Root { get; }
        public LayerFilter Current { get; }

        internal static LayerFilterTree Default()
        {
            var root = new LayerFilter { Name = "All" };
            root.NestedFilters.Add(new LayerFilter { Name = "All Used Layers", FilterExpression = "USED == \"TRUE\"" });
            return new LayerFilterTree(root, root);
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        private LayerManager.LayerFilterTree _layerFilters;
        public LayerManager.LayerFilterTree LayerFilters
        {
            get => _layerFilters ?? (_layerFilters = LayerManager.LayerFilterTree.Default());
            set => _layerFilters = value;
        }
    }
}
