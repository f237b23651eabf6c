/*
 * User button contract: id, title and an asynchronous click.
 */
using System.Threading.Tasks;

namespace Vms.Client
{
    public interface IUserButton
    {
        int Id { get; }

        string Title { get; }
        
        Task ClickAsync();
    }
}
