// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Cheques
{
    /// <summary>Extra markup a plugin adds to a bill; an empty one adds nothing.</summary>
    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }

    /// <summary>Extra markup a plugin adds to a cash cheque; an empty one adds nothing.</summary>
    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }
}
