using System;
using System.IO;
using Microsoft.Office.Interop.Excel;
using SqlServerStandIn;
using Telbebex.Accounting.Modules.RTDServer;
using Xunit;

namespace Tests
{
    public class RtdServerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly TdsServer database;
        private readonly Server server;

        public RtdServerTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "Telbebex", "Delta Pro"));
            database = new TdsServer(0, Path.Combine(folder, "rtd.db"), new[] { Path.Combine("Data", "rtd.sql") });
            File.WriteAllText(Path.Combine(folder, "Telbebex", "Delta Pro", "Delta Pro.config"),
                "<Configuration><ApplicationConnectionString>" + database.ConnectionString + "</ApplicationConnectionString></Configuration>");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            server = new Server();
            server.ServerStart(null);
        }

        public void Dispose()
        {
            server.ServerTerminate();
            database.Dispose();
            Directory.Delete(folder, true);
        }

        private object Connect(int topic, params string[] strings)
        {
            Array array = strings;
            bool getNewValues = false;
            return server.ConnectData(topic, ref array, ref getNewValues);
        }

        [Fact]
        public void QueryReturnsOneValueWithItsParametersAndRefreshes()
        {
            Assert.Equal("Разплащателна сметка", Connect(7, "select name from accounts where number = '@' and balance > @", "503", "100"));

            int count = 0;
            var refreshed = server.RefreshData(ref count);
            Assert.Equal(1, count);
            Assert.Equal(7, refreshed.GetValue(0, 0));
            Assert.Equal("Разплащателна сметка", refreshed.GetValue(1, 0));

            server.DisconnectData(7);
            server.RefreshData(ref count);
            Assert.Equal(0, count);
        }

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
            Assert.Equal(string.Empty, Connect(1, "select nothing from nowhere"));
        }
    }
}
