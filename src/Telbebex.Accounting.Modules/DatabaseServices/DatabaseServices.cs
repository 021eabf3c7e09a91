/*
 * Registers and implements the accounting database services on a Unity container. Every Context
 * access resolves the registered IApplicationDataContext again, so all services share whichever
 * context was registered last, and a SaveChanges on any service submits everything staged through
 * any of them. Reads are materialized with ToList and filtered by financial year and by the
 * account's euro flag. Bulk deletes run raw SQL immediately. An IApplicationDataContext must be
 * registered before data access; ReInitializeContext registers one as an AccountingDataContext.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Composite.Modularity;
using Telbebex.Accounting.Core.Interfaces.DatabaseServices;
using Telbebex.Accounting.Core.Interfaces.Model;
using Telbebex.Accounting.Modules.DatabaseServices.Model.LINQ;
using Telbebex.Framework.Core.Interfaces.DatabaseServices;
using Telbebex.Framework.Core.Interfaces.DataContext;
using Telbebex.Framework.Core.Interfaces.Model;
using Telbebex.Framework.DatabaseServices.Model.LINQ;
using Unity;
using Unity.Lifetime;

namespace Telbebex.Accounting.Modules.DatabaseServices
{
    public class DatabaseServicesModule : IModule
    {
        private readonly IUnityContainer container;

        public DatabaseServicesModule(IUnityContainer container)
        {
            this.container = container;
        }

        public void Initialize()
        {
            // Registered with Unity's default transient lifetime, so each Resolve creates a new
            // service object; state is shared only through the data context.
            // IAccountingPaymentDetail is registered so that resolving it yields a new entity to
            // fill and pass to AddPaymentDetail.
            container
                .RegisterType<IAccountingDatabaseService, AccountingDatabaseService>()
                .RegisterType<IChartOfAccountsDatabaseService, ChartOfAccountsDatabaseService>()
                .RegisterType<ICompaniesDatabaseService, CompaniesDatabaseService>()
                .RegisterType<IUsersDatabaseServiceBase, UsersDatabaseService>()
                .RegisterType<IApplicationDatabaseService, ApplicationDatabaseService>()
                .RegisterType<IAccountingPaymentDetail, AccountingPaymentDetail>();
        }
    }

    public abstract class DatabaseServiceBase
    {
        protected readonly IUnityContainer container;

        protected DatabaseServiceBase(IUnityContainer container)
        {
            this.container = container;
        }

        /// <summary>
        /// Resolved on every access rather than cached, so once ReInitializeContext replaces the
        /// registration, services use the new context. The cast throws if another
        /// IApplicationDataContext type is registered.
        /// </summary>
        protected AccountingDataContext Context => (AccountingDataContext)container.Resolve<IApplicationDataContext>();

        public void SaveChanges()
        {
            // Submits every change pending in the shared context, including changes staged through
            // other services.
            Context.SubmitChanges();
        }
    }

    public class AccountingDatabaseService : DatabaseServiceBase, IAccountingDatabaseService
    {
        public AccountingDatabaseService(IUnityContainer container) : base(container)
        {
        }

        public IFinancialYear GetFinancialYear(int year)
        {
            // Returns null when no row has that year.
            return Context.GetTable<FinancialYear>().FirstOrDefault(f => f.Year == year);
        }

        public bool HasAccountingsForYear(IFinancialYear financialYear)
        {
            // A null year short-circuits to false without a query.
            return financialYear != null && Context.GetTable<Model.LINQ.Accounting>().Any(a => a.FinancialYearID == financialYear.FinancialYearID && !a.IsInitialBalance);
        }

        public IEnumerable<IAccountingPaymentDetail> GetAccountingPaymentDetails(IFinancialYear financialYear, bool isEuro)
        {
            // Both sides of a payment are checked, so a payment whose two accountings fall in
            // different years is returned when either year is requested.
            var id = financialYear?.FinancialYearID;
            return Context.GetTable<AccountingPaymentDetail>()
                .Where(d => d.Account.IsEuro == isEuro && (d.PaymentAccounting.FinancialYearID == id || d.RefAccounting.FinancialYearID == id))
                .ToList();
        }

        public IEnumerable<IAccountInitialBalance> GetAccountInitialBalancesWithEagerLoading(IFinancialYear financialYear, bool isEuro)
        {
            var id = financialYear?.FinancialYearID;
            // The context's load options fetch Account and Accounting in the same query as each
            // balance.
            return Context.GetTable<AccountInitialBalance>().Where(b => b.FinancialYearID == id && b.Account.IsEuro == isEuro).ToList();
        }

        public Dictionary<int, List<IAccountingDetail>> GetInitialBalanceAccountingDetailsWithCurrencyDetails(List<int> accountingIds, IFinancialYear financialYear, bool isEuro)
        {
            var id = financialYear?.FinancialYearID;
            // The subquery keeps only details whose accounting also carries an initial balance of
            // that year, and grouping happens in memory after ToList. For ids [5, 7] where only
            // accounting 5 has matching details, the result is {5: [...]} with no key 7.
            return Context.GetTable<AccountingDetail>()
                .Where(d => accountingIds.Contains(d.AccountingID) && d.Account.IsEuro == isEuro
                    && Context.GetTable<AccountInitialBalance>().Any(b => b.AccountingID == d.AccountingID && b.FinancialYearID == id))
                .ToList()
                .GroupBy(d => d.AccountingID)
                .ToDictionary(g => g.Key, g => g.Cast<IAccountingDetail>().ToList());
        }

        public void AddPaymentDetail(IAccountingPaymentDetail paymentDetail)
        {
            // The cast accepts only the entity class and throws for any other implementation; the
            // insert waits for SubmitChanges.
            Context.GetTable<AccountingPaymentDetail>().InsertOnSubmit((AccountingPaymentDetail)paymentDetail);
        }

        public void DeleteAccountInitialBalancesWithStoredProcedure(IFinancialYear financialYear, bool isEuro)
        {
            // ExecuteCommand turns {0} and {1} into query parameters, and the euro flag is sent as
            // 1 or 0 to match the bit column. The statement runs immediately; objects already
            // loaded into the context are not removed from it.
            Context.ExecuteCommand("DELETE FROM AccountInitialBalances WHERE FinancialYearID = {0} AND AccountID IN (SELECT AccountID FROM Accounts WHERE IsEuro = {1})",
                financialYear?.FinancialYearID, isEuro ? 1 : 0);
        }

        public void DeleteInitialBalanceAccountingsWithoutInitialBalances(IFinancialYear financialYear)
        {
            // Selects the year's initial-balance accountings that no AccountInitialBalance row
            // references. It is repeated in every statement below, and each copy uses the same {0}
            // parameter.
            const string accountings = "SELECT AccountingID FROM Accountings WHERE FinancialYearID = {0} AND IsInitialBalance = 1 AND AccountingID NOT IN (SELECT AccountingID FROM AccountInitialBalances)";
            // Rows are deleted children first: currency details, then details, then payment
            // details on either side, then the accountings. That order clears rows referring to
            // Accountings and AccountingDetails before their parents go. Accountings become
            // eligible only once their balances are deleted, for example by
            // DeleteAccountInitialBalancesWithStoredProcedure.
            Context.ExecuteCommand(
                "DELETE FROM AccountingCurrencyDetails WHERE AccountingDetailID IN (SELECT AccountingDetailID FROM AccountingDetails WHERE AccountingID IN (" + accountings + "));" +
                "DELETE FROM AccountingDetails WHERE AccountingID IN (" + accountings + ");" +
                "DELETE FROM AccountingPaymentDetails WHERE PaymentAccountingID IN (" + accountings + ") OR RefAccountingID IN (" + accountings + ");" +
                "DELETE FROM Accountings WHERE AccountingID IN (" + accountings + ")",
                financialYear?.FinancialYearID);
        }
    }

    public class ChartOfAccountsDatabaseService : DatabaseServiceBase, IChartOfAccountsDatabaseService
    {
        public ChartOfAccountsDatabaseService(IUnityContainer container) : base(container)
        {
        }

        public IEnumerable<IAccount> GetAllAccounts(bool isEuro)
        {
            // Returns only the accounts of the chosen set.
            return Context.GetTable<Account>().Where(a => a.IsEuro == isEuro).ToList();
        }

        public IAccount GetAccountByNumber(string number, bool isEuro)
        {
            // Returns null when the chosen set has no account with that number.
            return Context.GetTable<Account>().FirstOrDefault(a => a.Number == number && a.IsEuro == isEuro);
        }

        public void UpdateMappingAccount(IAccount account, IAccount mappedAccount, bool isEuro)
        {
            // The cast assumes the entity class. The mapping is only changed in memory and is
            // persisted by a later SaveChanges.
            if (account != null && ((Account)account).IsEuro == isEuro)
            {
                account.MappedAccount = mappedAccount;
            }
        }
    }

    public class CompaniesDatabaseService : DatabaseServiceBase, ICompaniesDatabaseService
    {
        public CompaniesDatabaseService(IUnityContainer container) : base(container)
        {
        }

        public IEnumerable<ICompany> GetAllCompanies()
        {
            return Context.GetTable<Company>().ToList();
        }

        public IEnumerable<ICompanyAccount> GetAllCompanyAccounts()
        {
            return Context.GetTable<CompanyAccount>().ToList();
        }
    }

    public class UsersDatabaseService : IUsersDatabaseServiceBase
    {
        private readonly IUnityContainer container;

        public UsersDatabaseService(IUnityContainer container)
        {
            this.container = container;
        }

        public IUser GetUser(int userId)
        {
            // Reads from the configuration data context rather than the application data context.
            return ((ConfigurationDataContext)container.Resolve<IConfigurationDataContext>()).Users.FirstOrDefault(u => u.UserID == userId);
        }
    }

    public class ApplicationDatabaseService : IApplicationDatabaseService
    {
        private readonly IUnityContainer container;

        public ApplicationDatabaseService(IUnityContainer container)
        {
            this.container = container;
        }

        public void ReInitializeContext(string connectionString)
        {
            // A CommandTimeout of 0 lets commands run without a time limit. The singleton lifetime
            // replaces any earlier registration, so every later Context resolve returns this
            // instance.
            container.RegisterInstance<IApplicationDataContext>(new AccountingDataContext(connectionString) { CommandTimeout = 0 }, new ContainerControlledLifetimeManager());
        }
    }
}
