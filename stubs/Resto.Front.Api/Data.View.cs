// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
namespace Resto.Front.Api.Data.View
{
    public class FontInfo
    {
        public int Size { get; set; }
        public string FontFamily { get; set; }
        public FontStyle FontStyle { get; set; }
    }

    public enum FontStyle
    {
        Regular,
        Bold,
        Italic,
        Strikeout,
        Underline
    }
}
