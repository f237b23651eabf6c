/*
 * Declares an empty class with no members or base type.
 */
namespace HttpApiNetWrapper.ExternalServices
{
    public class ReportCancelledEventArgs
    {
    }
}
