/*
 * Holds DeveloperCheck, an empty method that does nothing when called.
 */
namespace HttpApiNetWrapper
{
    internal static  class QC
    {
        public static void DeveloperCheck()
        {
        }
    }
}
