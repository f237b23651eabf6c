/*
 * Two sort directions; NewerFirst has value 0, the default.
 */
namespace Vms.Common {
    public enum BookmarkOrder {
        NewerFirst,
        OlderFirst
    }
}
