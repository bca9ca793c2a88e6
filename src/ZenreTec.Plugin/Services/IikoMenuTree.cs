using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// The walk down the menu we send, and the queue of products to expand.
    ///
    /// Keeps the dedupe (a group or product reached from several places is taken once) and
    /// the parent every walked entity was reached from, so the parent path comes from the
    /// walk's own bookkeeping rather than from a separate lookup per entity.
    /// </summary>
    public sealed partial class IikoMenuTree
    {
        public enum OnFailure { Propagate, Record }

        private readonly IOperationService _operations;
        private readonly IPluginLogger _logger;
        private readonly OnFailure _onFailure;

        private readonly HashSet<Guid> _seenGroups = new HashSet<Guid>();
        private readonly HashSet<Guid> _seenProducts = new HashSet<Guid>();
        private readonly Dictionary<Guid, string> _walkedGroupParents = new Dictionary<Guid, string>();
        private readonly Dictionary<Guid, string> _walkedProductParents = new Dictionary<Guid, string>();
        private readonly List<IProductGroup> _groups = new List<IProductGroup>();
        private readonly Queue<IProduct> _products = new Queue<IProduct>();
        private readonly List<string> _failedLookups = new List<string>();

        private IikoMenuTree(IOperationService operations, IPluginLogger logger, OnFailure onFailure)
        {
            _operations = operations;
            _logger = logger;
            _onFailure = onFailure;
        }

        /// <summary>Walks the menu from the root. With <see cref="OnFailure.Propagate"/> a failing child-group lookup throws; with <see cref="OnFailure.Record"/> it is recorded.</summary>
        public static IikoMenuTree Walk(IOperationService operations, IPluginLogger logger, OnFailure onFailure)
        {
            IikoMenuTree tree = new IikoMenuTree(operations, logger, onFailure);
            tree.WalkRoot();
            return tree;
        }

        public IReadOnlyList<IProductGroup> Groups { get { return _groups; } }
        public IReadOnlyList<string> FailedLookups { get { return _failedLookups; } }

        public void AddGroup(IProductGroup group)
        {
            // Groups are deduped by Id. A group added here rather than by the walk gets no walked
            // parent, so InMenuTree stays false for it, and the walk checks the same set, so it
            // will not walk that group later either.
            if (_seenGroups.Add(group.Id))
                _groups.Add(group);
        }

        public void AddProduct(IProduct product)
        {
            // Products are deduped by Id. They come out in the order they were first added,
            // including ones added while the queue is being drained.
            if (_seenProducts.Add(product.Id))
                _products.Enqueue(product);
        }

        public bool TryTakeProduct(out IProduct product)
        {
            // This returns false only once the queue is empty.
            product = _products.Count > 0 ? _products.Dequeue() : null;
            return product != null;
        }

        /// <summary>True when the walk reached this product from a group -- not merely that it was added.</summary>
        public bool InMenuTree(IProduct product) { return _walkedProductParents.ContainsKey(product.Id); }
        public bool InMenuTree(IProductGroup group) { return _walkedGroupParents.ContainsKey(group.Id); }

        /// <summary>Takes the parent a product was walked from, else the parent the API returns for it.</summary>
        public string ParentIdOf(IProduct product)
        {
            string walked;
            // A walked parent can itself be null, and it is then returned as is without asking the
            // API.
            if (_walkedProductParents.TryGetValue(product.Id, out walked)) return walked;

            // This is reached only for products added outside the walk, and it costs one API call
            // each time.
            IProductGroup parent = _operations.TryGetParentByProduct(product);
            return parent == null ? null : parent.Id.ToString();
        }

        /// <summary>Takes the parent a group was walked from, else the parent the API returns for it.</summary>
        public string ParentIdOf(IProductGroup group)
        {
            string walked;
            if (_walkedGroupParents.TryGetValue(group.Id, out walked)) return walked;

            IProductGroup parent = _operations.TryGetParentByProductGroup(group);
            return parent == null ? null : parent.Id.ToString();
        }

        private void WalkGroup(IProductGroup group, string parentId)
        {
            // A group can be reached from several directions; one walk of each is enough.
            if (_seenGroups.Contains(group.Id)) return;

            AddGroup(group);
            // This is the only place a group's walked parent is set, and InMenuTree checks exactly
            // that.
            _walkedGroupParents[group.Id] = parentId;

            string id = group.Id.ToString();

            // Products are taken before subgroups, so a product in both a group and one of its
            // subgroups gets the outer group as its parent.
            foreach (IProduct child in ReadChildProducts(group)) AddWalked(child, id);

            foreach (IProductGroup child in ReadChildGroups(group)) WalkGroup(child, id);
        }

        private void AddWalked(IProduct product, string parentId)
        {
            // A shared product is taken once, from the first parent it is reached from.
            if (_seenProducts.Contains(product.Id)) return;

            AddProduct(product);
            _walkedProductParents[product.Id] = parentId;
        }

        private IReadOnlyList<IProduct> ReadChildProducts(IProductGroup group)
        {
            // Child-product failures are always recorded, whatever OnFailure says; that group's
            // products are then simply missing.
            return Recorded(
                string.Format("GetChildProductsByProductGroup(group {0} '{1}')", group.Id, group.Name),
                () => _operations.GetChildProductsByProductGroup(group))
                ?? (IReadOnlyList<IProduct>)Array.Empty<IProduct>();
        }

        private IReadOnlyList<IProductGroup> ReadChildGroups(IProductGroup group)
        {
            return Lookup(
                string.Format("GetChildGroupsByProductGroup(group {0} '{1}')", group.Id, group.Name),
                () => _operations.GetChildGroupsByProductGroup(group))
                ?? (IReadOnlyList<IProductGroup>)Array.Empty<IProductGroup>();
        }

        private T Lookup<T>(string call, Func<T> read) where T : class
        {
            // Under Propagate the exception leaves the walk uncaught.
            return _onFailure == OnFailure.Record ? Recorded(call, read) : read();
        }

        private T Recorded<T>(string call, Func<T> read) where T : class
        {
            try { return read(); }
            catch (Exception ex)
            {
                string detail = call + ": " + IikoCalls.Describe(ex);
                _failedLookups.Add(detail);
                _logger.LogWarn("Menu tree: " + detail);
                // Null tells the caller only that nothing was read; the reason is in
                // FailedLookups.
                return null;
            }
        }
    }
}
