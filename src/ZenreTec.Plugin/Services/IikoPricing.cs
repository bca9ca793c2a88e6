using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// The pricing world for one walk: the host's price category, the live categories, the
    /// live categories with the base (null) category in front, and the categories to price,
    /// which add the host's own category where it is not among the live ones.
    /// </summary>
    internal sealed class IikoPricing
    {
        /// <param name="categories">Every category, deleted ones included; only live ones are kept.</param>
        public IikoPricing(IPriceCategory hostCategory, IEnumerable<IPriceCategory> categories, DateTime time)
        {
            HostCategory = hostCategory;

            // Deleted categories are left out here; the host's own category is added back
            // below when it is not among the live ones.
            LiveCategories = categories.Where(c => !c.Deleted).ToList();

            // The base (null) category first, then every live one.
            CategoriesWithBase = new IPriceCategory[] { null }.Concat(LiveCategories).ToList();

            // The host's category is included even when it is deleted -- see above.
            if (hostCategory != null &&
                !LiveCategories.Any(IsHost))
                PricedCategories = CategoriesWithBase.Concat(new[] { hostCategory }).ToList();
            else
                PricedCategories = CategoriesWithBase;

            Time = time;
        }

        public IPriceCategory HostCategory { get; }
        public IReadOnlyList<IPriceCategory> LiveCategories { get; }
        public IReadOnlyList<IPriceCategory> CategoriesWithBase { get; }
        /// <summary>
        /// For example, with A live, B deleted and B the host: LiveCategories is [A],
        /// CategoriesWithBase is [null, A] and PricedCategories is [null, A, B].
        /// </summary>
        public IReadOnlyList<IPriceCategory> PricedCategories { get; }
        public DateTime Time { get; }

        /// <summary>
        /// This compares by Id, so separate instances of one category match. With no host category,
        /// the base (null) entry counts as the host.
        /// </summary>
        public bool IsHost(IPriceCategory category) =>
            (category == null ? (Guid?)null : category.Id) == (HostCategory == null ? (Guid?)null : HostCategory.Id);
    }
}
