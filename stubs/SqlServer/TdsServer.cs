// Stand-in for SQL Server: a TDS 7.4 server on 127.0.0.1 that hands the SQL on to SQLite (Mono.Data.Sqlite).
// Command line: --port N --database FILE [--script FILE.sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string database;

        public TdsServer(int port, string database, IEnumerable<string> scripts)
        {
            this.database = database;
            foreach (var script in scripts)
            {
                using (var connection = Open())
                {
                    foreach (var statement in Split(File.ReadAllText(script)))
                    {
                        using (var command = new SqliteCommand(statement, connection)) command.ExecuteNonQuery();
                    }
                }
            }
            // This server listens only on the loopback address, whereas SQL Server can accept
            // connections from other hosts.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public string DatabaseName => Path.GetFileNameWithoutExtension(database);

        /// <summary>
        /// The user and password are never checked and any login is accepted, whereas SQL Server
        /// authenticates them.
        /// </summary>
        public string ConnectionString => "Data Source=127.0.0.1," + Port + ";User ID=sa;Password=sa;Pooling=false";

        internal SqliteConnection Open()
        {
            var connection = new SqliteConnection("Data Source=" + database);
            connection.Open();
            using (var command = new SqliteCommand("PRAGMA busy_timeout = 30000", connection)) command.ExecuteNonQuery();
            return connection;
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => new TdsSession(client, this).Run()) { IsBackground = true }.Start();
            }
        }

        public void Dispose() => listener.Stop();

        // T-SQL that the product sends, rewritten for SQLite and split into statements.
        internal static List<string> Split(string sql)
        {
            // Only identity columns, SCOPE_IDENTITY and TOP are rewritten; any other T-SQL syntax
            // reaches SQLite unchanged, which SQL Server itself would run natively.
            sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bSELECT\s+CONVERT\s*\(\s*Int\s*,\s*SCOPE_IDENTITY\s*\(\s*\)\s*\)", ";SELECT last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
            var top = new Regex(@"\bTOP\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
            for (var m = top.Match(sql); m.Success; m = top.Match(sql))
            {
                int depth = 0, end = sql.Length;
                for (int i = m.Index + m.Length; i < sql.Length && end == sql.Length; i++)
                {
                    if (sql[i] == '(') depth++;
                    else if ((sql[i] == ')' && --depth < 0) || (sql[i] == ';' && depth == 0)) end = i;
                }
                sql = sql.Substring(0, end) + " LIMIT " + m.Groups[1].Value + sql.Substring(end);
                sql = sql.Remove(m.Index, m.Length).Insert(m.Index, " ");
            }
            var statements = new List<string>();
            bool quoted = false;
            int start = 0;
            // Each part between unquoted semicolons is run as a separate statement with its own
            // done reply, whereas SQL Server compiles the whole batch as one unit.
            for (int i = 0; i <= sql.Length; i++)
            {
                if (i < sql.Length && sql[i] == '\'') quoted = !quoted;
                if (i == sql.Length || (sql[i] == ';' && !quoted))
                {
                    var statement = sql.Substring(start, i - start).Trim();
                    if (statement.Length > 0) statements.Add(statement);
                    start = i + 1;
                }
            }
            return statements;
        }

        public static int Main(string[] args)
        {
            int port = 1433;
            string database = null;
            var scripts = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--database") database = args[i + 1];
                else if (args[i] == "--script") scripts.Add(args[i + 1]);
            }
            if (database == null)
            {
                Console.Error.WriteLine("SqlServer --port N --database FILE [--script FILE.sql ...]");
                return 1;
            }
            var server = new TdsServer(port, database, scripts);
            Console.WriteLine("Listening on 127.0.0.1," + server.Port + " for " + database);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
