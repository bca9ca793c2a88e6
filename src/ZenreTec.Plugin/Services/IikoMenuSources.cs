using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// The raw iiko sources behind a menu push: the host terminals group, price categories,
    /// sections, the walked product groups and products with their modifiers and prices, and
    /// the quick menus. No mapping into the payload shape happens here.
    /// </summary>
    /// <remarks>
    /// Serialization goes through <see cref="IikoMenuSourcesJson"/> only.
    /// </remarks>
    public sealed class IikoMenuSources
    {
        public DateTime ExportedAt { set; get; }

        /// <summary>The terminals group the menu is exported for.</summary>
        public TerminalsGroup HostTerminalsGroup { set; get; }

        /// <summary>The price categories behind the payload's prices.</summary>
        public List<IPriceCategory> PriceCategories { get; } = new List<IPriceCategory>();

        public List<Section> Sections { get; } = new List<Section>();

        /// <summary>Raw product groups from the walk; <see cref="ProductGroup.InMenuTree"/> records whether the walk reached them.</summary>
        public List<ProductGroup> ProductGroups { get; } = new List<ProductGroup>();

        public List<Product> Products { get; } = new List<Product>();

        public List<QuickMenu> QuickMenus { get; } = new List<QuickMenu>();

        /// <summary>Partial-read findings: recorded, serialized, never fatal.</summary>
        public List<string> Errors { get; } = new List<string>();

        public sealed class TerminalsGroup
        {
            public Guid Id { set; get; }
            public string Name { set; get; }

            /// <summary>The terminals group's own price category.</summary>
            public IPriceCategory PriceCategory { set; get; }
        }

        public sealed class Section
        {
            public Guid Id { set; get; }
            public string Name { set; get; }
            public Guid?    TerminalsGroupId { set; get; }
            public Guid?    DefaultPriceCategoryId { set; get; }
            public bool     HasTables { set; get; }
        }

        public sealed class ProductGroup
        {
            public ProductGroup(IProductGroup raw, bool inMenuTree, string parentId)
            {
                Raw = raw;
                InMenuTree = inMenuTree;
                ParentId = parentId;
            }

            /// <summary>
            /// Flatten writes this as the body of the output object rather than as a nested member.
            /// </summary>
            [JsonIgnore]
            public IProductGroup Raw { get; }

            /// <summary>True when the menu walk reached this group.</summary>
            public bool InMenuTree { get; }

            /// <summary>The parent this group was walked from, or null where none could be resolved.</summary>
            public string ParentId { get; }
        }

        public sealed class Product
        {
            public Product(IProduct raw, bool inMenuTree)
            {
                Raw = raw;
                InMenuTree = inMenuTree;
            }

            /// <summary>
            /// Flatten writes this as the body of the output object rather than as a nested member.
            /// </summary>
            [JsonIgnore]
            public IProduct Raw { get; }

            public List<IProductSize> ScaleSizes { get; } = new List<IProductSize>();
            public List<Guid> DisabledSizeIds { get; } = new List<Guid>();
            public List<Guid> IncludedInMenuSectionIds { get; } = new List<Guid>();
            public List<IAllergenGroup> Allergens { get; } = new List<IAllergenGroup>();
            public List<SimpleModifier> SimpleModifiers { get; } = new List<SimpleModifier>();
            public List<GroupModifier> GroupModifiers { get; } = new List<GroupModifier>();
            public List<ProductPrice> Prices { get; } = new List<ProductPrice>();

            /// <summary>The parent this product was walked from, or null where none could be resolved.</summary>
            public string ParentGroupId { set; get; }

            /// <summary>True when the menu walk reached this product.</summary>
            public bool InMenuTree { get; }

            /// <summary>Partial-read findings about this product: recorded, serialized, never fatal.</summary>
            public List<string> Errors { get; } = new List<string>();
        }

        public sealed class SimpleModifier
        {
            public Guid ProductId { set; get; }
            public int MinimumAmount { set; get; }
            public int MaximumAmount { set; get; }
            public int DefaultAmount { set; get; }
            public int FreeOfChargeAmount { set; get; }

            public bool AmountIndependentOfParentAmount { set; get; }

            public int MenuIndex { set; get; }
        }

        public sealed class GroupModifier
        {
            public Guid ProductGroupId { set; get; }
            public int MinimumAmount { set; get; }
            public int MaximumAmount { set; get; }
            public int FreeOfChargeAmount { set; get; }

            public int MenuIndex { set; get; }

            public List<ChildModifier> Items { get; } = new List<ChildModifier>();
        }

        public sealed class ChildModifier
        {
            public Guid ProductId { set; get; }
            public int DefaultAmount { set; get; }
            public bool HideIfDefaultAmount { set; get; }
            public int MinimumAmount { set; get; }
            public int MaximumAmount { set; get; }
            public int FreeOfChargeAmount { set; get; }
            public bool AmountIndependentOfParentAmount { set; get; }
        }

        public sealed class ProductPrice
        {
            public Guid?    PriceCategoryId { set; get; }
            public Guid?    SizeId { set; get; }
            public decimal  Price { set; get; }
        }

        public sealed class QuickMenu
        {
            public Guid SectionId { set; get; }

            public int DayOfWeek { set; get; }

            public List<QuickMenuPage> Pages { get; } = new List<QuickMenuPage>();
        }

        public sealed class QuickMenuPage
        {
            public string Name { set; get; }
            public List<QuickMenuCell> Cells { get; } = new List<QuickMenuCell>();
        }

        public sealed class QuickMenuCell
        {
            public int   Row { set; get; }
            public int   Column { set; get; }
            public Guid? ProductId { set; get; }
            public Guid? ProductGroupId { set; get; }
        }
    }

    /// <summary>
    /// The only place <see cref="IikoMenuSources"/> gets serialized.
    ///
    /// Reference loops are skipped, and a member that fails to serialize becomes a recorded
    /// error instead of ending the whole serialization.
    /// </summary>
    public static class IikoMenuSourcesJson
    {
        /// <summary>
        /// A failing member does not end the serialization: it is left out and described in the
        /// output's Errors, after the findings already in sources.Errors.
        /// </summary>
        public static string Serialize(IikoMenuSources sources)
        {
            // This is a copy, so sources.Errors stays unchanged and a second call does not repeat
            // the first call's serialization failures.
            List<string> errors = new List<string>(sources.Errors);
            // Every section shares one serializer and handler, so failures anywhere land in the
            // same list. With loop handling set to Ignore, a property pointing back to an object
            // already being written is left out rather than throwing.
            JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Error = (object _, ErrorEventArgs failure) => RecordFailure(failure, errors)
            });

            // Each section is converted on its own, in the order written here, which is also the
            // key order of the output.
            JObject root = new JObject
            {
                ["ExportedAt"] = Token(sources.ExportedAt, serializer),
                ["HostTerminalsGroup"] = Token(sources.HostTerminalsGroup, serializer),
                ["PriceCategories"] = Token(sources.PriceCategories, serializer),
                ["Sections"] = Token(sources.Sections, serializer),
                // The raw group flattened together with its wrapper's extras.
                ["ProductGroups"] = new JArray(
                    from g in sources.ProductGroups
                    select Flatten(g.Raw, g, serializer)),
                // The raw product flattened together with its wrapper's extras.
                ["Products"] = new JArray(
                    from p in sources.Products
                    select Flatten(p.Raw, p, serializer)),
                ["QuickMenus"] = Token(sources.QuickMenus, serializer),
                // Read after the writes above: anything recorded while serializing is in.
                ["Errors"] = new JArray(errors)
            };

            return root.ToString(Formatting.Indented);
        }

        /// <summary>A raw object's properties written flat beside its wrapper's extras.</summary>
        private static JObject Flatten(object raw, object extras, JsonSerializer serializer)
        {
            JObject obj = JObject.FromObject(raw, serializer);
            foreach (JProperty extra in JObject.FromObject(extras, serializer).Properties())
                obj[extra.Name] = extra.Value;
            return obj;
        }

        /// <summary>
        /// A null value is written as JSON null, because JToken.FromObject does not accept null. Of
        /// the members passed here, only HostTerminalsGroup can be null: the lists are always set
        /// and ExportedAt is a value type.
        /// </summary>
        private static JToken Token(object value, JsonSerializer serializer) =>
            value != null ? JToken.FromObject(value, serializer) : JValue.CreateNull();

        private static void RecordFailure(ErrorEventArgs failure, ICollection<string> errors)
        {
            // The failing object is named by its entity Id where it has one, else by its type
            // name. With no current object, the label in the message is empty.
            string on = (failure.CurrentObject as IEntity)?.Id.ToString()
                ?? failure.CurrentObject?.GetType().Name;
            Exception ex = failure.ErrorContext.Error;
            // The serializer typically wraps the exception a getter threw, so the inner one is
            // described when present.
            errors.Add(string.Format("Serializing {0} of {1}: {2}", failure.ErrorContext.Member, on, IikoCalls.Describe(ex.InnerException ?? ex)));
            // Marking the failure handled makes the serializer skip this member and carry on with
            // the rest.
            failure.ErrorContext.Handled = true;
        }
    }
}
