using Grpc.Core;

namespace ZenreTec.Plugin.Utils
{
    public static class MetaDataUtil
    {
        public const string HwIdKey = "hwid";

        /// <summary>
        /// Метаданные вызова с идентификатором кассы, по которому платформа узнаёт плагин
        /// </summary>
        public static Metadata GetHwIdMetadata(string hwId)
        {
            return new Metadata { { HwIdKey, hwId ?? string.Empty } };
        }
    }
}
