/*
 * Maps the Users and Configurations tables for LINQ to SQL. Each table property calls GetTable
 * when it is read, and both primary keys are marked as database-generated, so inserts leave the ID
 * to the database.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;
using Telbebex.Framework.Core.Interfaces.DataContext;
using Telbebex.Framework.Core.Interfaces.Model;

namespace Telbebex.Framework.DatabaseServices.Model.LINQ
{
    public class ConfigurationDataContext : DataContext, IConfigurationDataContext
    {
        public ConfigurationDataContext(string connectionString) : base(connectionString)
        {
        }

        public Table<User> Users => GetTable<User>();

        public Table<Configuration> Configurations => GetTable<Configuration>();
    }

    [Table(Name = "Users")]
    public class User : IUser
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int UserID { get; set; }
    }

    [Table(Name = "Configurations")]
    public class Configuration
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int ConfigurationID { get; set; }

        [Column]
        public string Key { get; set; }

        [Column]
        public string Value { get; set; }

        /// <summary>
        /// Null marks a setting that belongs to no user, and ConfigurationServiceBase reads and
        /// writes only rows of that kind.
        /// </summary>
        [Column]
        public int? UserID { get; set; }
    }
}
