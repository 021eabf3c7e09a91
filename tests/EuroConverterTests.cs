using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SqlServerStandIn;
using Telbebex.Accounting.Core.Common;
using Telbebex.Accounting.Core.Interfaces.DatabaseServices;
using Telbebex.Accounting.EuroConverter64;
using Telbebex.Accounting.Modules.DatabaseServices;
using Telbebex.Accounting.Modules.DatabaseServices.Model.LINQ;
using Telbebex.Accounting.Modules.Operations.Services;
using Telbebex.Framework.Core.Interfaces.DataContext;
using Unity;
using Xunit;

namespace Tests
{
    public class EuroConverterTests : IDisposable
    {
        /// <summary>
        /// Each row has the form AccountID|DocumentID|CompanyID|Amount|RefAmount|CurrencyAmount.
        /// Database nulls become empty fields through Rows.
        /// </summary>
        private const string InitialBalances2026 = "SELECT b.AccountID, b.DocumentID, b.CompanyID, d.Amount, d.RefAmount, c.CurrencyAmount FROM AccountInitialBalances b " +
            "JOIN AccountingDetails d ON d.AccountingID = b.AccountingID LEFT JOIN AccountingCurrencyDetails c ON c.AccountingDetailID = d.AccountingDetailID " +
            "WHERE b.FinancialYearID = 2 ORDER BY b.AccountID, b.DocumentID, d.Amount";

        /// <summary>
        /// Each side sums to 645.95, the totals asserted on the pipe. The 17.05 currency amount is
        /// carried unconverted next to the 17.04 euro credit.
        /// </summary>
        private static readonly string[] EuroInitialBalances =
        {
            "7|||511.29|0.00|", "7|2|1|51.13|0.00|", "7|4||0.01|0.00|",
            "8|1|1|66.47|0.00|", "8|2|1|0.00|51.13|", "8|4||0.01|0.00|",
            "9|||0.00|511.29|", "9|1|1|0.00|66.47|", "9|4||0.00|0.01|",
            "10|3|2|0.00|17.04|17.05", "11|||0.00|0.01|", "12|3|2|17.04|0.00|",
        };

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder and
        /// database.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly TdsServer server;

        public EuroConverterTests()
        {
            Directory.CreateDirectory(folder);
            // The database file lives in the temporary folder, and the two scripts create and seed
            // it.
            server = new TdsServer(0, Path.Combine(folder, "euro.db"), new[] { Path.Combine("Data", "Schema.sql"), Path.Combine("Data", "euro.sql") });
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Invokes the entry point of the assembly that holds EuroConversionRunner in the test
        /// process, wrapping args as its single argument and returning the exit code.
        /// </summary>
        private static int Main(params string[] args)
        {
            return (int)typeof(EuroConversionRunner).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Passes the test's own live process id, so the converter's parent check succeeds.
        /// DeadParentEndsWithOne passes a finished process instead.
        /// </summary>
        private static string ParentId => Process.GetCurrentProcess().Id.ToString();

        private static (int exitCode, List<string> lines) Run(string connectionString)
        {
            var pipeName = Guid.NewGuid().ToString("N");
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In))
            {
                // The converter runs on a worker task while this thread serves the pipe it writes
                // to.
                var main = Task.Run(() => Main("--parentProcessId", ParentId, "--pipe", pipeName, "--conn", connectionString,
                    "--relationsFile", Path.Combine("Data", "relations.json"), "--fixedAssets", "--templates", "--reschedules"));
                pipe.WaitForConnection();
                var lines = new List<string>();
                using (var reader = new StreamReader(pipe))
                {
                    // ReadLine gives null once the converter closes its end of the pipe, which
                    // ends the collection.
                    for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        lines.Add(line);
                    }
                }
                // Result blocks until Main returns, so the exit code is final.
                return (main.Result, lines);
            }
        }

        private List<string> Rows(string sql)
        {
            using (var connection = new SqlConnection(server.ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Convert.ToString turns a database null into an empty string, and the
                        // invariant culture keeps '.' as the decimal separator.
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
                    }
                }
                return rows;
            }
        }

        private IUnityContainer Container()
        {
            var container = new UnityContainer();
            container.RegisterInstance<IApplicationDataContext>(new AccountingDataContext(server.ConnectionString));
            // The module registers the database services against the data context registered
            // above.
            new DatabaseServicesModule(container).Initialize();
            return container;
        }

        [Fact]
        public void ConversionConvertsTheBooksAndReportsTheResultOnThePipe()
        {
            var (exitCode, lines) = Run(server.ConnectionString);

            Assert.Equal(0, exitCode);
            // Checks the order in which each step first appears in the progress lines.
            Assert.Equal(new[] { "Depreciation", "Balances", "Templates", "Reschedules", "Differences", "Optimize", "Done" },
                lines.Select(l => (string)JObject.Parse(l)["step"]).Distinct());
            var done = JObject.Parse(lines.Last());
            Assert.Equal("124", (string)done["accountForDifferencesNumber"]);
            // For euro account 411, the rounded per-detail debits exceed the rounded total by one
            // cent.
            Assert.Equal(JObject.Parse("{ '411': { 'debit': -0.01, 'credit': 0.00 } }").ToString(), done["conversionResult"]["differencesPerAccount"].ToString());
            Assert.Equal(645.95m, (decimal)done["conversionResult"]["euroDebitTotal"]);
            Assert.Equal(645.95m, (decimal)done["conversionResult"]["euroCreditTotal"]);
            // A zero total difference shows the difference was booked, leaving equal debit and
            // credit totals.
            Assert.Equal(0m, (decimal)done["conversionResult"]["euroDifferencesTotal"]);

            Assert.Equal(EuroInitialBalances, Rows(InitialBalances2026));
            Assert.Equal(new[] { "1|2", "2|4", "1|8", "2|10" }, Rows("SELECT CompanyID, AccountID FROM CompanyAccounts ORDER BY CompanyAccountID"));
            Assert.Equal(new[] { "7", "8" }, Rows("SELECT AccountID FROM AccountingDetails WHERE AccountingID = 7 ORDER BY AccountingDetailID"));
            Assert.Equal(new[] { "7|8|7", "8|9|" }, Rows("SELECT DebitAccountID, CreditAccountID, BankAccountID FROM AccountingTemplates ORDER BY AccountingTemplateID"));
            Assert.Equal(new[] { "AccountForCollectingDifferences|124|" }, Rows("SELECT [Key], Value, UserID FROM Configurations"));
        }

        [Fact]
        public void SecondRunGivesTheSameBalancesAndMovesPaymentDetailsOntoTheNewInitialBalances()
        {
            Assert.Equal(0, Run(server.ConnectionString).exitCode);
            // Adds a payment that references the euro initial balance of account 8, document 1,
            // made by the first run.
            Rows("INSERT INTO AccountingPaymentDetails (PaymentAccountingID, RefAccountingID, DocumentID, AccountID, Amount, CurrencyAmount) " +
                "SELECT 7, AccountingID, 1, 8, 50, 0 FROM AccountInitialBalances WHERE AccountID = 8 AND DocumentID = 1");
            var oldAccounting = Rows("SELECT RefAccountingID FROM AccountingPaymentDetails").Single();

            Assert.Equal(0, Run(server.ConnectionString).exitCode);

            // The second run deletes and rebuilds the euro balances, yet gives the same rows.
            // Fixed assets and reschedules keep their once-converted values because of IsEuro.
            Assert.Equal(EuroInitialBalances, Rows(InitialBalances2026));
            Assert.Equal(new[] { "1000.00|200.00|True" }, Rows("SELECT Value, Depreciation, IsEuro FROM FixedAssets"));
            Assert.Equal(new[] { "8|127.82|True" }, Rows("SELECT AccountID, Amount, IsEuro FROM AccountingReschedules"));
            // The payment now points to the rebuilt balance with the same account, document and
            // company, and the accounting it pointed to before is gone.
            Assert.Equal(new[] { "8|1|1" }, Rows("SELECT b.AccountID, b.DocumentID, b.CompanyID FROM AccountingPaymentDetails p JOIN AccountInitialBalances b ON b.AccountingID = p.RefAccountingID"));
            Assert.Empty(Rows("SELECT AccountingID FROM Accountings WHERE AccountingID = " + oldAccounting));
        }

        [Theory]
        [InlineData("--pipe")]
        [InlineData("--conn")]
        [InlineData("--relationsFile")]
        public void MissingArgumentEndsWithOne(string missing)
        {
            var args = new List<string> { "--parentProcessId", ParentId, "--pipe", "none", "--conn", server.ConnectionString, "--relationsFile", "none.json" };
            // Removes the flag together with the value that follows it.
            args.RemoveRange(args.IndexOf(missing), 2);

            Assert.Equal(1, Main(args.ToArray()));
        }

        [Fact]
        public void DeadParentEndsWithOne()
        {
            // Starts the "true" command and waits for it to exit, so its id names a process that
            // is no longer running.
            var parent = Process.Start("true");
            parent.WaitForExit();

            Assert.Equal(1, Main("--parentProcessId", parent.Id.ToString(), "--pipe", "none", "--conn", server.ConnectionString, "--relationsFile", "none.json"));
        }

        [Fact]
        public void DatabaseErrorIsReportedOnThePipeAndEndsWithTwo()
        {
            // The database path lies in a folder that is never created, so the converter's
            // database work fails. It reports one Error step and exits with 2.
            using (var broken = new TdsServer(0, Path.Combine(folder, "missing", "euro.db"), new string[0]))
            {
                var (exitCode, lines) = Run(broken.ConnectionString);

                Assert.Equal(2, exitCode);
                Assert.Equal("Error", (string)JObject.Parse(lines.Single())["step"]);
            }
        }

        [Fact]
        public void ChartOfAccountsIsPickedByIsEuro()
        {
            var chart = Container().Resolve<IChartOfAccountsDatabaseService>();

            // The euro chart holds ids 7 to 12 and the non-euro chart ids 1 to 6. 4011 exists only
            // on the euro chart.
            Assert.Equal(new[] { 7, 8, 9, 10, 11, 12 }, chart.GetAllAccounts(true).Select(a => a.AccountID));
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, chart.GetAllAccounts(false).Select(a => a.AccountID));
            Assert.Equal(10, chart.GetAccountByNumber("4011", true).AccountID);
            Assert.Null(chart.GetAccountByNumber("4011", false));

            var account = chart.GetAccountByNumber("501", false);
            // The asserts pin what each call leaves on account: after the second call there is no
            // mapping, and after the third it maps to euro 411, id 8.
            chart.UpdateMappingAccount(account, chart.GetAccountByNumber("411", true), true);
            chart.UpdateMappingAccount(null, account, false);
            Assert.Null(account.MappedAccount);
            chart.UpdateMappingAccount(account, chart.GetAccountByNumber("411", true), false);
            Assert.Equal(8, account.MappedAccount.AccountID);
        }

        [Fact]
        public void ConclusionMakesOneInitialBalancePerAccountDocumentAndCompanyAndTheDeletesRemoveThem()
        {
            var container = Container();
            var accounting = container.Resolve<IAccountingDatabaseService>();
            var year2026 = accounting.GetFinancialYear(2026);
            Assert.Null(accounting.GetFinancialYear(2024));

            // Concludes 2025 on the non-euro chart, since its year is before 2026.
            new AccountingService(container).ConcludeFinancialYear(accounting.GetFinancialYear(2025), year2026);

            var balances = accounting.GetAccountInitialBalancesWithEagerLoading(year2026, false).ToList();
            // Ordinal order puts "1||" after "1|4|" because '|' sorts after the digits.
            Assert.Equal(new[] { "1|2|1", "1|4|", "1||", "2|1|1", "2|2|1", "2|4|", "3|1|1", "3|4|", "3||", "4|3|2", "6|3|2" },
                balances.Select(b => b.Account.AccountID + "|" + b.DocumentID + "|" + b.CompanyID).OrderBy(k => k, StringComparer.Ordinal));
            var details = accounting.GetInitialBalanceAccountingDetailsWithCurrencyDetails(balances.Select(b => b.AccountingID).ToList(), year2026, false);
            var receivable = details[balances.Single(b => b.AccountID == 2 && b.DocumentID == 1).AccountingID].Single();
            Assert.Equal(130m, receivable.Amount - receivable.RefAmount);
            Assert.Equal(17.05m, details[balances.Single(b => b.AccountID == 4).AccountingID].Single().AccountingCurrencyDetail.CurrencyAmount);
            // Only the non-euro chart was concluded, so no euro details exist.
            Assert.Empty(accounting.GetInitialBalanceAccountingDetailsWithCurrencyDetails(balances.Select(b => b.AccountingID).ToList(), year2026, true));

            var result = new EuroConversionResult { EuroDifferencesTotal = 0.01m };
            // With no account, the same result instance comes back untouched.
            Assert.Same(result, new AccountsEuroConversionService(container).SumAndEqualizeToAccount(result, null));

            accounting.DeleteAccountInitialBalancesWithStoredProcedure(year2026, false);
            Assert.Empty(accounting.GetAccountInitialBalancesWithEagerLoading(year2026, false));
            Assert.Equal(new[] { "2" }, Rows("SELECT COUNT(*) FROM AccountInitialBalances"));
            // Removes the initial-balance accountings the delete left without a balance, so only
            // accounting 7 remains in FinancialYearID 2.
            accounting.DeleteInitialBalanceAccountingsWithoutInitialBalances(year2026);
            Assert.Equal(new[] { "7" }, Rows("SELECT AccountingID FROM Accountings WHERE FinancialYearID = 2"));
            Assert.Equal(new[] { "15|1" }, Rows("SELECT COUNT(*), (SELECT COUNT(*) FROM AccountingCurrencyDetails) FROM AccountingDetails"));
        }

        [Fact]
        public void ConclusionOfAEuroYearCarriesItsEuroBalances()
        {
            Rows("INSERT INTO FinancialYears (Year) VALUES (2027)");
            // Maps each non-euro account to the euro account six ids higher, pairing 1 to 6 with 7
            // to 12.
            Rows("UPDATE Accounts SET MappedAccountID = AccountID + 6 WHERE IsEuro = 0");
            var container = Container();
            var accounting = container.Resolve<IAccountingDatabaseService>();
            var service = new AccountingService(container);

            // Moves the 2026 postings onto the euro chart first, so concluding the euro year 2026
            // finds them.
            service.UpdateWrongAccountingsToEuroChart();
            service.ConcludeFinancialYear(accounting.GetFinancialYear(2026), accounting.GetFinancialYear(2027));

            // The postings carry into the new year as one debit and one credit balance for
            // document 10.
            Assert.Equal(new[] { "7|10|1|50.00|0.00", "8|10|1|0.00|50.00" }, Rows("SELECT b.AccountID, b.DocumentID, b.CompanyID, d.Amount, d.RefAmount FROM AccountInitialBalances b " +
                "JOIN AccountingDetails d ON d.AccountingID = b.AccountingID WHERE b.FinancialYearID = 3 ORDER BY b.AccountID"));
        }
    }
}
