namespace ZenreTec.Plugin.Services
{
    public sealed partial class IikoMenuTree
    {
        /// <summary>Walks the root groups and products of the host's menu, each group down to its leaves.</summary>
        private void WalkRoot()
        {
            var menu = Lookup("GetHierarchicalMenu()", () => _operations.GetHierarchicalMenu());
            if (menu == null) return;

            foreach (var product in menu.Products) AddWalked(product, null);

            foreach (var group in menu.ProductGroups) WalkGroup(group, null);
        }
    }
}
