/*
 * Booking outcome states reported to the core in status-change requests.
 */
namespace ZenreTec.Plugin.Statuses
{
    public enum BookingState
    {
        Accepted = 0,
        Declined = 1,
        Error = 2
    }
}
