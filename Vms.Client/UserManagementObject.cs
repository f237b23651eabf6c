/*
 * Plain Id-and-title holder whose Id can be set only within this assembly.
 */
namespace Vms.Client
{
    internal class UserManagementObject : IUserManagementObject
    {
        public int Id { get; internal set; }

        public string Title { get; set; }
    }
}
