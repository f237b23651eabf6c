/*
 * Management object that redeclares the Title property it already inherits.
 */
namespace Vms.Client
{
    public interface IUserLink : IUserManagementObject
    {
        string Title { get; set; }
    }
}
