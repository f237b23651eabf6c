/*
 * Generic save and delete contract whose results wrap T in UserManagementResponse.
 */
using System.Threading.Tasks;

namespace Vms.Client
{
    public interface IPreservable<T>
    {
        bool Changed { get; }
        Task<UserManagementResponse<T>> SaveAsync();
        Task<UserManagementResponse<T>> DeleteAsync();
    }
}
