/*
 * External-service notification kinds, numbered from 1: search, report, action and their
 * cancellations.
 */
namespace HttpApiNetWrapper.HttpApiObjects.ExternalService
{
    public enum NotificationKind : int
    {
        Search = 1
        , CancelSearch = 2
        , Action = 3
        , Report = 4
        , CancelReport = 5
    }
}
