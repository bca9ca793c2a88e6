/*
 * Reasons sent with an Error booking state when a patch fails.
 */
namespace ZenreTec.Plugin.Statuses
{
    public enum ErrorCode
    {
        Internal = 0,
        TableBusy = 1,
        TableNotFound = 2,
        BookingNotFound = 3
    }
}
