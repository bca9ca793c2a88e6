namespace ZenreTec.Plugin.Services
{
    public enum GetMeBackDiscoveryStatus
    {
        Ok,
        Absent,
        ConsentRefused,
        DiscoveryFailed
    }
}
