// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
using System.Collections.Generic;
using System.Drawing;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection : IEntity
    {
        string Name { get; }
        IReadOnlyList<ITable> Tables { get; }
        ITerminalsGroup TerminalsGroup { get; }
        IPriceCategory DefaultPriceCategory { get; }
    }

    public interface ITable : IEntity
    {
        int Number { get; }
        int SeatingCapacity { get; }
    }

    /// <summary>The floor plan of a restaurant section.</summary>
    public interface ISectionSchema
    {
        int Width { get; }
        int Height { get; }
        IReadOnlyList<RestaurantSectionMark> MarkElements { get; }
        IReadOnlyList<RestaurantSectionImage> ImageElements { get; }
        IReadOnlyList<RestaurantSectionTable> TableElements { get; }
        IReadOnlyList<RestaurantSectionRectangle> RectangleElements { get; }
        IReadOnlyList<RestaurantSectionEllipse> EllipseElements { get; }
    }

    public abstract class RestaurantSectionElement
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Angle { get; set; }
    }

    public class RestaurantSectionMark : RestaurantSectionElement
    {
        public string Text { get; set; }
        public Color Color { get; set; }
        public FontInfo Font { get; set; }
    }

    public class RestaurantSectionImage : RestaurantSectionElement
    {
        public byte[] Image { get; set; }
    }

    public class RestaurantSectionTable : RestaurantSectionElement
    {
        public ITable Table { get; set; }
    }

    public class RestaurantSectionRectangle : RestaurantSectionElement
    {
        public Color Color { get; set; }
    }

    public class RestaurantSectionEllipse : RestaurantSectionElement
    {
        public Color Color { get; set; }
    }
}
