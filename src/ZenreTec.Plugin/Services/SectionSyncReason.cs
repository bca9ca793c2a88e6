namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// Why a section reconciliation is being started.
    /// </summary>
    public enum SectionSyncReason
    {
        /// <summary>
        /// Declaration order fixes the underlying values 0 to 3, so reordering changes them.
        /// </summary>
        RegistrationPin,
        SectionChanged,
        Busy,
        UnstableSchema
    }
}
