/*
 * Declares the framework's service contracts, spread over several namespaces: a policy-based
 * exception handler, data-context markers, a user with an ID, a user and database service, a
 * holder of the active user, and a configuration writer. Several of them are empty marker
 * interfaces that declare no members.
 */
using System;

namespace Telbebex.Framework.Core.Interfaces.Common
{
    public interface ICustomExceptionHandler
    {
        bool HandleException(Exception exception, string policyName);
    }
}

namespace Telbebex.Framework.Core.Interfaces.DataContext
{
    public interface IApplicationDataContext
    {
    }

    public interface IConfigurationDataContext
    {
    }
}

namespace Telbebex.Framework.Core.Interfaces.Model
{
    public interface IUser
    {
        int UserID { get; }
    }
}

namespace Telbebex.Framework.Core.Interfaces.DatabaseServices
{
    using Telbebex.Framework.Core.Interfaces.Model;

    public interface IApplicationDatabaseService
    {
        void ReInitializeContext(string connectionString);
    }

    public interface IUsersDatabaseServiceBase
    {
        IUser GetUser(int userId);
    }
}

namespace Telbebex.Framework.Core.Interfaces.Services
{
    using Telbebex.Framework.Core.Interfaces.Model;

    public interface IUsersServiceBase
    {
        IUser ActiveUser { get; set; }
    }

    public interface IConfigurationServiceBase
    {
        /// <summary>
        /// ConfigurationServiceBase implements this by updating the row that has this key and no
        /// user ID, or by inserting one if there is none.
        /// </summary>
        void SetDatabaseConfigurationWithoutUser(string key, string value);
    }

    public interface IPermissionsService
    {
    }

    public interface IEncryptionService
    {
    }

    public interface ICacheService
    {
    }

    public interface ILoggerService
    {
    }
}
