// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
using System.Collections.Generic;
using System.Drawing;
using Resto.Front.Api.Data.Common;

namespace Resto.Front.Api.Data.Assortment
{
    /// <summary>The root of the menu tree: the groups and products that have no parent group.</summary>
    public interface IHierarchicalMenu
    {
        IReadOnlyList<IProductGroup> ProductGroups { get; }
        IReadOnlyList<IProduct> Products { get; }
    }

    public interface IProductGroup : IEntity
    {
        string Name { get; }
        int MenuIndex { get; }
        Color? BackgroundColor { get; }
        Color? FontColor { get; }
        bool HasMenuImage { get; }
    }

    public interface IProduct : IEntity
    {
        string Number { get; }
        string Name { get; }
        string FullName { get; }
        string Description { get; }
        string ForeignName { get; }
        string DescriptionForeign { get; }
        ProductType Type { get; }
        decimal Price { get; }
        bool IsActive { get; }
        int MenuIndex { get; }
        bool CanSetOpenPrice { get; }
        bool UseBalanceForSell { get; }
        string MeasuringUnitName { get; }
        decimal FoodValueCaloricity { get; }
        decimal FoodValueProtein { get; }
        decimal FoodValueFat { get; }
        decimal FoodValueCarbohydrate { get; }
        int DefaultCourse { get; }
        Color? BackgroundColor { get; }
        Color? FontColor { get; }
        bool HasMenuImage { get; }
        /// <summary>null for a product sold without sizes.</summary>
        IProductScale Scale { get; }
        IProductTemplate Template { get; }
        IReadOnlyList<IBarcodeContainer> BarcodeContainers { get; }
    }

    public enum ProductType
    {
        Dish,
        Modifier,
        Compound,
        Admission,
        Alcohol,
        Tare,
        PreparedDish,
        Event,
        Certificate
    }

    public interface IProductScale : IEntity
    {
        IProductSize DefaultSize { get; }
    }

    public interface IProductSize : IEntity
    {
        string Name { get; }
        int MenuIndex { get; }
    }

    public interface IProductTemplate : IEntity
    {
    }

    public interface IBarcodeContainer
    {
        string Barcode { get; }
    }

    public interface IAllergenGroup : IEntity
    {
        string Name { get; }
    }

    public interface ISimpleModifier
    {
        IProduct Product { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
        int DefaultAmount { get; }
        int FreeOfChargeAmount { get; }
        int MenuIndex { get; }
        bool AmountIndependentOfParentAmount { get; }
    }

    public interface IGroupModifier
    {
        IProductGroup ProductGroup { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
        int FreeOfChargeAmount { get; }
        int MenuIndex { get; }
        IReadOnlyList<IChildModifier> Items { get; }
    }

    public interface IChildModifier
    {
        IProduct Product { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
        int DefaultAmount { get; }
        int FreeOfChargeAmount { get; }
        bool AmountIndependentOfParentAmount { get; }
        bool HideIfDefaultAmount { get; }
    }

    public interface IQuickMenuPage
    {
        string Name { get; }
        IReadOnlyList<IQuickMenuCell> Cells { get; }
    }

    /// <summary>Holds a product or a product group; the other one is null.</summary>
    public interface IQuickMenuCell
    {
        int Row { get; }
        int Column { get; }
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
    }
}
