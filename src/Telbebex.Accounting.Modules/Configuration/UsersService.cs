/*
 * Holds the active user in a settable property that stays null until a caller assigns it.
 */
using Telbebex.Framework.Core.Interfaces.Model;
using Telbebex.Framework.Core.Interfaces.Services;
using Unity;

namespace Telbebex.Accounting.Modules.Configuration.Services
{
    public class UsersService : IUsersServiceBase
    {
        public UsersService(IUnityContainer container)
        {
        }

        public IUser ActiveUser { get; set; }
    }
}
