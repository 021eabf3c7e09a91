/*
 * Provides the configuration service along with bodyless permission, encryption, cache and logger
 * services; the cache and logger constructors take their arguments and keep nothing.
 * ConfigurationServiceBase resolves the configuration data context from the Unity container on
 * each call and saves a user-independent key/value setting through it.
 */
using System.Linq;
using Telbebex.Framework.Core.Interfaces.DataContext;
using Telbebex.Framework.Core.Interfaces.Services;
using Telbebex.Framework.DatabaseServices.Model.LINQ;
using Unity;

namespace Telbebex.Framework.Configuration.Services
{
    public class ConfigurationServiceBase : IConfigurationServiceBase
    {
        private readonly IUnityContainer container;

        public ConfigurationServiceBase(IUnityContainer container)
        {
            this.container = container;
        }

        public void SetDatabaseConfigurationWithoutUser(string key, string value)
        {
            // The cast needs the container to map IConfigurationDataContext to
            // ConfigurationDataContext; any other registration makes it throw
            // InvalidCastException.
            var context = (ConfigurationDataContext)container.Resolve<IConfigurationDataContext>();
            // Only rows without a user can match, and if several share the key, the first one
            // returned is the one updated.
            var configuration = context.Configurations.FirstOrDefault(c => c.Key == key && c.UserID == null);
            if (configuration == null)
            {
                // The type is written out in full because, inside this namespace, the bare name
                // Configuration resolves to the Telbebex.Framework.Configuration namespace; UserID
                // stays null, so the row belongs to no user.
                configuration = new Telbebex.Framework.DatabaseServices.Model.LINQ.Configuration { Key = key };
                context.Configurations.InsertOnSubmit(configuration);
            }
            configuration.Value = value;
            // One call saves either the update or the insert, and a new row gets its
            // ConfigurationID from the database.
            context.SubmitChanges();
        }
    }
}

namespace Telbebex.Framework.WebServices.Services
{
    public class PermissionsService : IPermissionsService
    {
    }

    public class EncryptionService : IEncryptionService
    {
    }
}

namespace Telbebex.Framework.ShellServices.Services
{
    public class CacheService : ICacheService
    {
        public CacheService(IUnityContainer container)
        {
        }
    }

    public class LoggerService : ILoggerService
    {
        public LoggerService(string folder, string fileName, IUnityContainer container)
        {
        }
    }
}
