/*
 * Severity levels with values rising from Info (0) to Critical (4).
 */
namespace Vms.Common {
    public enum BookmarkSeverity {
        Info,
        Low,
        Normal,
        High,
        Critical
    }
}
