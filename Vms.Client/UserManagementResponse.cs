/*
 * Result wrapper holding a value and an error, both set only within this assembly.
 */
namespace Vms.Client{
    public class UserManagementResponse<T>
    {
        public T Value { get;  internal set; }
        public UserManagementError Error { get;  internal set; }
    }
}
