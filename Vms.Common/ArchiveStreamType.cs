/*
 * Kinds of archive stream; None has value 0, the default.
 */
namespace Vms.Common {
    public enum ArchiveStreamType {
        None,
        Main,
        Substream,
        Edge
    }
}
