/*
 * Builds one menu DTO tree from iiko data and counts what could not be read. Read resets the
 * per-run state and creates an IikoPricing from the host terminals group's price category, all
 * price categories and a single clock reading. It then walks the menu tree and takes its products
 * one at a time. Each product is turned into a DTO with sizes, per-category prices, modifiers,
 * section ids and allergens. Modifier products and groups met along the way are handed back to the
 * tree while it is still being drained. After the loop, the header with its sections and quick
 * menus is built and the tree's groups and the product DTOs are attached to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using ZenreTec.Plugin.Utils;
using Google.Protobuf.Collections;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// Reads the intended merchant's iiko menu in one pass and converts iiko entities into the wire protocol DTO tree.
    /// </summary>
    public class IikoMenuReader
    {
        private readonly IOperationService _operations;
        /// <summary>
        /// Read calls this clock once and passes the value to IikoPricing, so every price in one
        /// read uses the same moment.
        /// </summary>
        private readonly Func<DateTime> _now;
        private readonly IPluginLogger _logger;

        // Counted while reading - a failed product never reaches the menu.
        private int _skippedProducts;
        // Failed optional lookups (allergens, per-category prices) - a data-incompleteness signal like failed tree reads.
        private int _failedLookups;
        // Optional lookups (allergens, per-category prices) disabled for the rest of this run after their first error, so a
        // repeated failure cannot flood the log.
        private readonly HashSet<string> _failedExtras = new HashSet<string>();
        private const string AllergensLookup = "allergens";

        public IikoMenuReader(IOperationService operations, Func<DateTime> now, IPluginLogger logger)
        {
            _operations = operations;
            _now = now;
            _logger = logger;
        }

        public Result Read()
        {
            // Clearing here lets one instance be reused across runs. Without it, a lookup disabled
            // by an earlier failure would stay off, and the counts would add up across runs.
            _failedExtras.Clear();
            _skippedProducts = 0;
            _failedLookups = 0;

            var hostTerminals = _operations.GetHostTerminalsGroup();
            // The pricing rules live in one place (IikoPricing), fed ready-read iiko values.
            var pricing = new IikoPricing(hostTerminals.PriceCategory, _operations.GetPriceCategories(), _now());
            // This read uses the Propagate mode, unlike IikoMenuSourceReader, which uses Record.
            // The tree's FailedLookups count is still added to the result at the end.
            var tree = IikoMenuTree.Walk(_operations, _logger, IikoMenuTree.OnFailure.Propagate);
            var dtos = new List<IikoProductInDtoV1>();
            // ReadProduct can add modifier products and groups to the tree while this loop is
            // still taking products from it.
            while (tree.TryTakeProduct(out var product))
            {
                try
                {
                    // The allergen lookup and the non-host price categories catch their own
                    // errors. Host-price, modifier and section reads do not, so a failure in any
                    // of those drops the whole product here.
                    dtos.Add(ReadProduct(product, pricing, tree));
                }
                catch (Exception ex)
                {
                    _skippedProducts++;
                    _logger.LogWarn($"Menu: product {product.Id} '{product.Name}' skipped: {IikoCalls.Describe(ex)}");
                }
            }

            // ReadHeader must run before the Result is built, because it adds the failed
            // quick-menu sections to _failedLookups.
            var menu = ReadHeader(hostTerminals, pricing.LiveCategories);
            // Groups are taken after the loop, so they include the modifier groups that
            // ReadProduct added.
            menu.Groups.AddRange(tree.Groups.Select(g => ToGroupDto(g, tree.ParentIdOf(g))));
            menu.Products.AddRange(dtos);
            // Tree failures are summed in with the rest. For example, one allergen failure, one
            // price category, two quick-menu sections and three tree lookups give 7.
            return new Result(menu, _skippedProducts, _failedLookups + tree.FailedLookups.Count);
        }

        private IikoMenuPartInDtoV1 ReadHeader(ITerminalsGroup hostTerminals, IEnumerable<IPriceCategory> priceCategories)
        {
            var sections = _operations.GetRestaurantSections();
            var header = new IikoMenuPartInDtoV1
            {
                PriceCategoryId = hostTerminals.PriceCategory?.Id.ToString() ?? ""
            };
            header.HostTerminalsGroupId = hostTerminals.Id.ToString();
            header.PriceCategories.AddRange(priceCategories.Select(c => new IikoPriceCategoryInDtoV1
            {
                Id = c.Id.ToString(),
                Name = c.Name ?? ""
            }));
            // The same section list feeds both the section DTOs and the quick-menu read, so
            // sections are fetched once per header.
            header.Sections.AddRange(sections.Select(ToSectionDto));
            var quickMenus = new IikoQuickMenuReader(_operations, _logger);
            header.QuickMenus.AddRange(quickMenus.Read(sections));
            // Failed per-table/per-section reads are a data-incompleteness signal like skipped products and tree nodes.
            _failedLookups += quickMenus.FailedSections;
            return header;
        }

        private IikoProductInDtoV1 ReadProduct(IProduct product, IikoPricing pricing, IikoMenuTree tree)
        {
            var dto = ToProductDto(product, pricing, tree);

            // Simple and group modifiers are read against the host price category only.
            foreach (var modifier in _operations.GetSimpleModifiers(product, pricing.HostCategory))
            {
                dto.SimpleModifiers.Add(ToSimpleModifierDto(modifier));
                // The modifier's product goes into the tree so its product and group ids can
                // appear in the menu alongside the product that uses it.
                tree.AddProduct(modifier.Product);
            }

            foreach (var modifier in _operations.GetGroupModifiers(product, pricing.HostCategory))
            {
                var groupDto = ToGroupModifierDto(modifier);
                foreach (var item in modifier.Items)
                {
                    groupDto.Items.Add(ToChildModifierDto(item));
                    tree.AddProduct(item.Product);
                }
                dto.GroupModifiers.Add(groupDto);
                // The modifier group is handed to the tree so it ends up among the groups attached
                // in Read.
                tree.AddGroup(modifier.ProductGroup);
            }

            foreach (var section in _operations.GetIncludedInMenuSectionsByProduct(product))
            {
                dto.SectionIds.Add(section.Id.ToString());
            }

            dto.Allergens.AddRange(ReadAllergens(product));

            return dto;
        }

        private IEnumerable<string> ReadAllergens(IProduct product)
        {
            // Once allergens have failed, each later product gets an empty list without a new log
            // line or count, so the failure is counted once per run.
            if (_failedExtras.Contains(AllergensLookup)) return Array.Empty<string>();
            try
            {
                // ToList forces the lookup inside the try. If it were deferred, the error would
                // surface at the AddRange in ReadProduct and skip the whole product.
                return _operations
                    .GetAllergenGroupsByProductIds(new[] { product.Id })
                    .Select(a => a.Name ?? "")
                    .ToList();
            }
            catch (Exception ex)
            {
                FailExtra(AllergensLookup, $"Menu: allergens skipped: {ex.Message}");
                return Array.Empty<string>();
            }
        }

        private IikoProductInDtoV1 ToProductDto(IProduct product, IikoPricing pricing, IikoMenuTree tree)
        {
            // Without a scale a single null size stands for the product itself.
            var sizes = product.Scale != null ? ReadEnabledSizes(product) : new[] { (IProductSize)null };
            // There is one host price per size, in the same order as sizes. Both ToProductDto and
            // AddPrices index the two lists together by position.
            var hostPrices = sizes.Select(size => _operations.GetPrice(product, size, pricing.HostCategory, pricing.Time)).ToList();
            var dto = new IikoProductInDtoV1
            {
                Id = product.Id.ToString(),
                ParentGroupId = tree.ParentIdOf(product) ?? "",
                Number = product.Number ?? "",
                Name = product.Name ?? "",
                Description = product.Description ?? "",
                Type = ToType(product.Type),
                Price = (double)(product.Scale == null ? hostPrices[0] : product.Price),
                IsActive = product.IsActive,
                MenuIndex = product.MenuIndex,
                CanSetOpenPrice = product.CanSetOpenPrice,
                UseBalanceForSell = product.UseBalanceForSell,
                MeasuringUnitName = product.MeasuringUnitName ?? "",
                FoodValueCaloricity = (double)product.FoodValueCaloricity,
                FoodValueProtein = (double)product.FoodValueProtein,
                FoodValueFat = (double)product.FoodValueFat,
                FoodValueCarbohydrate = (double)product.FoodValueCarbohydrate,
                DefaultCourse = (int)product.DefaultCourse,
                BackgroundColor = ToHex(product.BackgroundColor),
                FontColor = ToHex(product.FontColor),
                HasMenuImage = product.HasMenuImage,
                TemplateId = product.Template?.Id.ToString() ?? ""
            };
            // Null containers and null or empty barcodes are dropped. A product with no barcode
            // list sends none.
            if (product.BarcodeContainers != null)
            {
                dto.Barcodes.AddRange(
                    product.BarcodeContainers
                        .Select(c => c?.Barcode)
                        .Where(barcode => !string.IsNullOrEmpty(barcode)));
            }

            if (product.Scale != null)
            {
                // Here sizes[i] and hostPrices[i] refer to the same size, because hostPrices was
                // built from sizes in order.
                for (var i = 0; i < sizes.Count; i++)
                {
                    dto.Sizes.Add(new IikoProductSizeInDtoV1
                    {
                        Id = sizes[i].Id.ToString(),
                        Name = sizes[i].Name ?? "",
                        MenuIndex = sizes[i].MenuIndex,
                        Price = (double)hostPrices[i],
                        // The scale's default size, when it has one
                        IsDefault = product.Scale.DefaultSize?.Id == sizes[i].Id
                    });
                }
            }

            // Runs after the DTO is filled, so a failing price category adds no rows but leaves
            // the rest of the product intact.
            AddPrices(dto, product, sizes, hostPrices, pricing);

            return dto;
        }

        /// <summary>
        /// Sizes of the scale that are not disabled for the product, in scale order.
        /// </summary>
        private IReadOnlyList<IProductSize> ReadEnabledSizes(IProduct product)
        {
            // The disabled sizes are collected into a set first, so each scale size costs one
            // lookup rather than a scan of the disabled list.
            var disabled = new HashSet<Guid>(_operations.GetDisabledSizesByProduct(product).Select(s => s.Id));
            return _operations.GetProductScaleSizes(product.Scale).Where(s => !disabled.Contains(s.Id)).ToList();
        }

        /// <summary>
        /// Price rows for every category (including the base price) and every size. The host category reuses the prices
        /// already read in ToProductDto; other categories are read per size.
        /// </summary>
        private void AddPrices(IikoProductInDtoV1 dto, IProduct product, IReadOnlyList<IProductSize> sizes, IReadOnlyList<decimal> hostPrices, IikoPricing pricing)
        {
            // A null category stands for the base price, as the log name in the catch shows.
            foreach (var category in pricing.CategoriesWithBase)
            {
                // Each category gets its own key, so one failing category disables only itself for
                // later products.
                var lookup = "prices " + category?.Id;
                if (_failedExtras.Contains(lookup)) continue;
                try
                {
                    // All prices of a category are read before any row is added, so a failure
                    // midway leaves no partial rows for that category.
                    var prices = pricing.IsHost(category)
                        ? hostPrices
                        : sizes.Select(size => _operations.GetPrice(product, size, category, pricing.Time)).ToList();
                    // The rows are categories times sizes. A base price plus two categories on a
                    // two-size product gives 6 rows. A product without a scale gives one row per
                    // category with an empty SizeId.
                    dto.Prices.AddRange(sizes.Select((size, i) => new IikoProductPriceInDtoV1
                    {
                        PriceCategoryId = category?.Id.ToString() ?? "",
                        SizeId = size?.Id.ToString() ?? "",
                        Price = (double)prices[i]
                    }));
                }
                catch (Exception ex)
                {
                    // One unreadable category must not drop the whole product; one log line per category per run.
                    var name = category == null ? "base price" : $"price category {category.Id} '{category.Name}'";
                    FailExtra(lookup, $"Menu: {name} skipped: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Records an optional lookup's failure: disables the lookup for the rest of the read (one log line, no retries
        /// downstream) and counts it so a load with a broken price category is not reported as complete.
        /// </summary>
        private void FailExtra(string lookup, string message)
        {
            // Adding the key is what makes ReadAllergens and AddPrices skip this lookup for every
            // remaining product in the run.
            _failedExtras.Add(lookup);
            _failedLookups++;
            _logger.LogError(message);
        }

        /// <summary>
        /// The parent id comes from the caller, and a null parent becomes an empty string.
        /// </summary>
        private static IikoProductGroupInDtoV1 ToGroupDto(IProductGroup group, string parentId)
            => new IikoProductGroupInDtoV1
            {
                Id = group.Id.ToString(),
                ParentId = parentId ?? "",
                Name = group.Name ?? "",
                MenuIndex = group.MenuIndex,
                BackgroundColor = ToHex(group.BackgroundColor),
                FontColor = ToHex(group.FontColor),
                HasMenuImage = group.HasMenuImage
            };

        private static IikoMenuSectionInDtoV1 ToSectionDto(IRestaurantSection section)
            => new IikoMenuSectionInDtoV1
            {
                Id = section.Id.ToString(),
                TerminalsGroupId = section.TerminalsGroup?.Id.ToString() ?? "",
                DefaultPriceCategoryId = section.DefaultPriceCategory?.Id.ToString() ?? ""
            };

        private static IikoSimpleModifierInDtoV1 ToSimpleModifierDto(ISimpleModifier modifier)
            => new IikoSimpleModifierInDtoV1
            {
                ProductId = modifier.Product.Id.ToString(),
                MinAmount = modifier.MinimumAmount,
                MaxAmount = modifier.MaximumAmount,
                DefaultAmount = modifier.DefaultAmount,
                FreeAmount = modifier.FreeOfChargeAmount,
                MenuIndex = modifier.MenuIndex,
                AmountIndependentOfParentAmount = modifier.AmountIndependentOfParentAmount
            };

        private static IikoGroupModifierInDtoV1 ToGroupModifierDto(IGroupModifier modifier)
            => new IikoGroupModifierInDtoV1
            {
                GroupId = modifier.ProductGroup.Id.ToString(),
                MinAmount = modifier.MinimumAmount,
                MaxAmount = modifier.MaximumAmount,
                FreeAmount = modifier.FreeOfChargeAmount,
                MenuIndex = modifier.MenuIndex
            };

        private static IikoChildModifierInDtoV1 ToChildModifierDto(IChildModifier modifier)
            => new IikoChildModifierInDtoV1
            {
                ProductId = modifier.Product.Id.ToString(),
                MinAmount = modifier.MinimumAmount,
                MaxAmount = modifier.MaximumAmount,
                DefaultAmount = modifier.DefaultAmount,
                FreeAmount = modifier.FreeOfChargeAmount,
                AmountIndependentOfParentAmount = modifier.AmountIndependentOfParentAmount,
                HideIfDefaultAmount = modifier.HideIfDefaultAmount
            };

        /// <summary>
        /// All wire values are fixed by the upstream contract - never derive them from the source enum's numeric values.
        /// </summary>
        private static IikoProductInDtoV1.Types.ProductType ToType(ProductType type)
        {
            // Each source value is mapped by name. Any value not listed, including new enum
            // members, becomes Unspecified.
            switch (type)
            {
                case ProductType.Dish: return IikoProductInDtoV1.Types.ProductType.Dish;
                case ProductType.Modifier: return IikoProductInDtoV1.Types.ProductType.Modifier;
                case ProductType.Compound: return IikoProductInDtoV1.Types.ProductType.Compound;
                case ProductType.Admission: return IikoProductInDtoV1.Types.ProductType.Admission;
                case ProductType.Alcohol: return IikoProductInDtoV1.Types.ProductType.Alcohol;
                case ProductType.Tare: return IikoProductInDtoV1.Types.ProductType.Tare;
                case ProductType.PreparedDish: return IikoProductInDtoV1.Types.ProductType.PreparedDish;
                case ProductType.Event: return IikoProductInDtoV1.Types.ProductType.Event;
                case ProductType.Certificate: return IikoProductInDtoV1.Types.ProductType.Certificate;
                default: return IikoProductInDtoV1.Types.ProductType.Unspecified;
            }
        }

        /// <summary>
        /// Empty when a color is not set at all (the wire contract: no value is sent in that case, not "#00000000").
        /// </summary>
        private static string ToHex(System.Drawing.Color? color)
        {
            if (!color.HasValue) return "";
            var c = color.Value;
            // Channels are written in ARGB order as two hex digits each. Opaque pure red gives
            // "#FFFF0000".
            return $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        /// <summary>
        /// SkippedProducts counts products left out of Menu. FailedLookups counts optional lookups,
        /// quick-menu sections and tree lookups that failed, so callers can tell an incomplete menu
        /// from a complete one.
        /// </summary>
        public sealed class Result
        {
            public Result(IikoMenuPartInDtoV1 menu, int skippedProducts, int failedLookups)
            {
                Menu = menu;
                SkippedProducts = skippedProducts;
                FailedLookups = failedLookups;
            }

            public IikoMenuPartInDtoV1 Menu { get; }
            public int SkippedProducts { get; }
            public int FailedLookups { get; }
        }
    }
}
