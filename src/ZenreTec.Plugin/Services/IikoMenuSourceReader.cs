using System;
using System.Collections.Generic;
using System.Linq;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// Reads the merchant menu source data from iiko (<see cref="IikoMenuSources"/>).
    /// </summary>
    public sealed class IikoMenuSourceReader
    {
        private readonly IOperationService _operations;
        private readonly Func<DateTime> _now;
        private readonly IPluginLogger _logger;

        public IikoMenuSourceReader(IOperationService operations, Func<DateTime> now, IPluginLogger logger)
        {
            _operations = operations;
            _now = now;
            _logger = logger;
        }

        /// <summary>
        /// Tree half of the iiko read: one <see cref="IikoMenuTree.Walk"/> under OnFailure.Record, with failures recorded
        /// into the result instead of propagated, so product reads keep going past a broken node.
        /// </summary>
        private void ReadTree(IikoMenuSources sources, IikoPricing pricing)
        {
            // Record, unlike IikoMenuReader's Propagate. Tree failures land in sources.Errors and
            // reading continues.
            var tree = IikoMenuTree.Walk(_operations, _logger, IikoMenuTree.OnFailure.Record);
            sources.Errors.AddRange(tree.FailedLookups);
            var products = new IikoProductSourceReader(_operations, tree, pricing);
            // Products are drained from the tree before its groups are read.
            while (tree.TryTakeProduct(out var product))
                sources.Products.Add(products.Read(product));
            // Groups are read after all products. A failed parent lookup adds to the same Errors
            // list.
            sources.ProductGroups.AddRange(tree.Groups.Select(group => ReadGroup(tree, group, sources.Errors)));
        }

        /// <summary>
        /// The parent read is best-effort: a failed lookup records an error but still yields the group row,
        /// with <see cref="IikoMenuTree.InMenuTree"/>.
        /// </summary>
        private static IikoMenuSources.ProductGroup ReadGroup(IikoMenuTree tree, IProductGroup group, ICollection<string> errors)
        {
            // On failure the error is recorded and the parent falls back to null. The label names
            // the iiko call for the error entry.
            var parentId = IikoCalls.Read(errors, $"TryGetParentByProductGroup(group {group.Id} '{group.Name}')",
                () => tree.ParentIdOf(group), null);
            // The row is built even with an unknown parent, so a failed lookup never drops a
            // group.
            return new IikoMenuSources.ProductGroup(group, tree.InMenuTree(group), parentId);
        }

        /// <summary>
        /// Null for a missing terminals group.
        /// </summary>
        private static IikoMenuSources.TerminalsGroup ToTerminalsGroup(ITerminalsGroup group) => group == null
            ? null : new IikoMenuSources.TerminalsGroup
            {
                Id = group.Id,
                Name = group.Name,
                PriceCategory = group.PriceCategory
            };

        /// <summary>
        /// HasTables comes from IikoQuickMenus, the same helper family the quick-menu read uses.
        /// </summary>
        private static IikoMenuSources.Section ToSection(IRestaurantSection section) => new IikoMenuSources.Section
        {
            Id = section.Id,
            Name = section.Name,
            TerminalsGroupId = section.TerminalsGroup?.Id,
            DefaultPriceCategoryId = section.DefaultPriceCategory?.Id,
            HasTables = IikoQuickMenus.HasTables(section)
        };
    }
}
