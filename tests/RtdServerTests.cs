using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using SqlServerStandIn;
using Telbebex.Accounting.Modules.RTDServer;
using Xunit;

namespace Tests
{
    public class RtdServerTests : IDisposable, IRTDUpdateEvent
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly TdsServer database;
        private readonly Server server;
        /// <summary>
        /// Set by UpdateNotify, so a test can block until the server reports new data.
        /// </summary>
        private readonly ManualResetEventSlim notified = new ManualResetEventSlim();

        public RtdServerTests()
        {
            // The folder must exist before the config file can be written into it.
            Directory.CreateDirectory(Path.Combine(folder, "Telbebex", "Delta Pro"));
            database = new TdsServer(0, Path.Combine(folder, "rtd.db"), new[] { Path.Combine("Data", "rtd.sql") });
            File.WriteAllText(Path.Combine(folder, "Telbebex", "Delta Pro", "Delta Pro.config"),
                "<Configuration><ApplicationConnectionString>" + database.ConnectionString + "</ApplicationConnectionString></Configuration>");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            // Created only after the config file and the variable are in place.
            server = new Server();
            server.ServerStart(this);
        }

        public void Dispose()
        {
            // The server stops first, then the database it uses, and only then is the folder
            // deleted, since the database file lives inside it.
            server.ServerTerminate();
            database.Dispose();
            Directory.Delete(folder, true);
        }

        public int HeartbeatInterval { get; set; }

        public void UpdateNotify()
        {
            notified.Set();
        }

        public void Disconnect()
        {
        }

        /// <summary>
        /// ConnectData takes the strings as a ref Array. The first string is the query and the rest
        /// are its parameters.
        /// </summary>
        private object Connect(int topic, params string[] strings)
        {
            Array array = strings;
            bool getNewValues = false;
            return server.ConnectData(topic, ref array, ref getNewValues);
        }

        [Fact]
        public void QueryReturnsOneValueWithItsParametersAndRefreshes()
        {
            // The '@' marks are filled in order, giving number = '503' and balance > 100.
            Assert.Equal("Разплащателна сметка", Connect(7, "select name from accounts where number = '@' and balance > @", "503", "100"));
            using (var connection = new SqlConnection(database.ConnectionString))
            using (var command = new SqlCommand("update accounts set name = 'Банкова сметка' where number = '503'", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }

            // Fails the test if no notification arrives within 10 seconds.
            Assert.True(notified.Wait(TimeSpan.FromSeconds(10)));
            int count = 0;
            var refreshed = server.RefreshData(ref count);
            Assert.Equal(1, count);
            // Row 0 holds the topic id and row 1 its new value.
            Assert.Equal(7, refreshed.GetValue(0, 0));
            Assert.Equal("Банкова сметка", refreshed.GetValue(1, 0));

            // Once the topic is disconnected, the next refresh reports no topics.
            server.DisconnectData(7);
            server.RefreshData(ref count);
            Assert.Equal(0, count);
        }

        /// <summary>
        /// "!" and "~" queries return a column joined by "|" after a type marker. The "!" form
        /// keeps its leading "!", and an empty result gives an empty string.
        /// </summary>
        [Theory]
        [InlineData("!select name from accounts where balance > @", "1000", "!$sКаса в лева|Разплащателна сметка")]
        [InlineData("~select balance from accounts order by number", "", "$d870.25|1200.50|15300.00")]
        [InlineData("~select number from accounts where balance > 1000000", "", "")]
        [InlineData("~select rownum from accounts where balance > 1000", "", "$i1|2")]
        public void ColumnQueriesReturnTypedLists(string query, string parameter, string expected)
        {
            Assert.Equal(expected, Connect(1, query, parameter));
        }

        [Fact]
        public void FailingQueryReturnsEmptyText()
        {
            // A query that fails returns empty text instead of throwing.
            Assert.Equal(string.Empty, Connect(1, "select nothing from nowhere"));
        }
    }
}
