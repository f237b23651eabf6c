/*
 * Error report for user management calls. None is implicitly 0 and Unknown is explicitly 1.
 */
namespace Vms.Client{
    public enum UserManagementErrorType
    {
        None,
        Unknown = 1,
    }

    public class UserManagementError
    {
        public UserManagementErrorType Type { get; internal set; }
        public string Message { get; internal set; }
    }
}
