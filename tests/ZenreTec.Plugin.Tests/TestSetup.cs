using System.Runtime.CompilerServices;
using Xunit;
using ZenreTec.Plugin.Utils;

// The plugin keeps its state in statics (as iikoFront runs one instance): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenreTec.Plugin.Tests
{
    internal static class TestSetup
    {
        [ModuleInitializer]
        internal static void Init()
        {
            LogUtils.IsTestMode = true;
        }
    }
}
