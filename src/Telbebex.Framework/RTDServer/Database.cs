/*
 * Reads a connection string from an XML file and runs SQL text against SQL Server. Each query
 * opens its own connection and disposes of it before returning, so a Database keeps only the
 * string and never an open connection.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Linq;

namespace Telbebex.Framework.RTDServer
{
    public class Configuration
    {
        public Configuration(string path, string name)
        {
            // Loads the XML file at the combined path and takes the ApplicationConnectionString
            // child of its root; if that element is missing, the string cast gives null.
            ApplicationConnectionString = (string)XElement.Load(Path.Combine(path, name)).Element("ApplicationConnectionString");
        }

        public string ApplicationConnectionString { get; private set; }
    }

    public class Database
    {
        private readonly string connectionString;

        public Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Collects column 0 of every row in reader order and ignores any other columns; a query
        /// that returns no rows gives an empty list.
        /// </summary>
        public List<object> ExecuteColumn(string query)
        {
            var result = new List<object>();
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(query, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(reader.GetValue(0));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// ExecuteScalar returns column 0 of the first row, or null when there are no rows.
        /// </summary>
        public object ExecuteSingle(string query)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(query, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
