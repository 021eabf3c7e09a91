/*
 * Extends the LINQ to SQL DataContext as the application data context, setting eager loads and
 * providing a helper that stages a complete initial balance. Because the load options are set in
 * the constructor, initial balances arrive with their account and accounting, and accounting
 * details arrive with their currency detail.
 */
using System.Data.Linq;
using Telbebex.Framework.Core.Interfaces.DataContext;

namespace Telbebex.Accounting.Modules.DatabaseServices.Model.LINQ
{
    public class AccountingDataContext : DataContext, IApplicationDataContext
    {
        public AccountingDataContext(string connectionString) : base(connectionString)
        {
            var options = new DataLoadOptions();
            options.LoadWith<AccountInitialBalance>(b => b.Account);
            options.LoadWith<AccountInitialBalance>(b => b.Accounting);
            options.LoadWith<AccountingDetail>(d => d.AccountingCurrencyDetail);
            // LINQ to SQL accepts LoadOptions only before the first query, which is why they are
            // set in the constructor.
            LoadOptions = options;
        }

        /// <summary>
        /// Stages one accounting flagged as an initial balance, plus one detail and one balance row
        /// linked to it; nothing is written until SubmitChanges. The generated AccountingID reaches
        /// the detail and the balance through their Accounting associations when the changes are
        /// submitted.
        /// </summary>
        public void AddInitialBalance(int financialYearId, int accountId, int? documentId, int? companyId, decimal amount, decimal refAmount, decimal? currencyAmount)
        {
            var accounting = new Accounting { FinancialYearID = financialYearId, DocumentID = documentId, CompanyID = companyId, IsInitialBalance = true };
            var detail = new AccountingDetail { Accounting = accounting, AccountID = accountId, Amount = amount, RefAmount = refAmount };
            var balance = new AccountInitialBalance { FinancialYearID = financialYearId, AccountID = accountId, Accounting = accounting, DocumentID = documentId, CompanyID = companyId };
            GetTable<Accounting>().InsertOnSubmit(accounting);
            GetTable<AccountingDetail>().InsertOnSubmit(detail);
            GetTable<AccountInitialBalance>().InsertOnSubmit(balance);
            // A null currencyAmount leaves the detail without a currency part, which readers see
            // as a null AccountingCurrencyDetail.
            if (currencyAmount.HasValue)
            {
                detail.AccountingCurrencyDetail = new AccountingCurrencyDetail { AccountingDetail = detail, CurrencyAmount = currencyAmount.Value };
                GetTable<AccountingCurrencyDetail>().InsertOnSubmit(detail.AccountingCurrencyDetail);
            }
        }
    }
}
