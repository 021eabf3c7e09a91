/*
 * Declares the contracts between the accounting services and the database layer. Most database
 * methods take a financial year and an isEuro flag that picks one of the two account sets. Inserts
 * and association changes are staged and then persisted by SaveChanges, but the two bulk Delete
 * methods run SQL immediately. The service-level interfaces name the euro conversion and
 * year-closing steps; several are members-free markers.
 */
using System.Collections.Generic;
using Telbebex.Accounting.Core.Common;
using Telbebex.Accounting.Core.Interfaces.Model;

namespace Telbebex.Accounting.Core.Interfaces
{
    public interface IAccountingData
    {
    }

    public interface IConfigurationsData
    {
    }
}

namespace Telbebex.Accounting.Core.Interfaces.DatabaseServices
{
    public interface IAccountingDatabaseService
    {
        IFinancialYear GetFinancialYear(int year);

        /// <summary>
        /// The implementation returns false for a null year and counts only accountings that are
        /// not initial balances.
        /// </summary>
        bool HasAccountingsForYear(IFinancialYear financialYear);

        IEnumerable<IAccountingPaymentDetail> GetAccountingPaymentDetails(IFinancialYear financialYear, bool isEuro);

        IEnumerable<IAccountInitialBalance> GetAccountInitialBalancesWithEagerLoading(IFinancialYear financialYear, bool isEuro);

        /// <summary>
        /// Results are grouped by accounting ID. An ID with no matching details gets no key, so
        /// callers should use TryGetValue.
        /// </summary>
        Dictionary<int, List<IAccountingDetail>> GetInitialBalanceAccountingDetailsWithCurrencyDetails(List<int> accountingIds, IFinancialYear financialYear, bool isEuro);

        /// <summary>
        /// The insert is only staged and reaches the database on SaveChanges.
        /// </summary>
        void AddPaymentDetail(IAccountingPaymentDetail paymentDetail);

        void SaveChanges();

        /// <summary>
        /// The implementation runs a SQL DELETE immediately instead of waiting for SaveChanges.
        /// </summary>
        void DeleteAccountInitialBalancesWithStoredProcedure(IFinancialYear financialYear, bool isEuro);

        void DeleteInitialBalanceAccountingsWithoutInitialBalances(IFinancialYear financialYear);
    }

    public interface IChartOfAccountsDatabaseService
    {
        IEnumerable<IAccount> GetAllAccounts(bool isEuro);

        IAccount GetAccountByNumber(string number, bool isEuro);

        /// <summary>
        /// The implementation changes the account only when it is non-null and its euro flag equals
        /// isEuro; otherwise the call does nothing.
        /// </summary>
        void UpdateMappingAccount(IAccount account, IAccount mappedAccount, bool isEuro);

        void SaveChanges();
    }

    public interface ICompaniesDatabaseService
    {
        IEnumerable<ICompany> GetAllCompanies();

        IEnumerable<ICompanyAccount> GetAllCompanyAccounts();
    }
}

namespace Telbebex.Accounting.Core.Interfaces.Services
{
    public interface IAccountingService
    {
        void UpdateWrongAccountingsToEuroChart();

        void ConcludeFinancialYear(IFinancialYear fromFinancialYear, IFinancialYear toFinancialYear);
    }

    public interface IAccountsEuroConversionService
    {
        EuroConversionResult ConvertAccountsInitialBalances();

        EuroConversionResult SumAndEqualizeToAccount(EuroConversionResult result, IAccount account);
    }

    public interface IFixedAssetsEuroConversionService
    {
        void ConvertFixedAssetsEur();
    }

    public interface IAccountingReschedulesEuroConversionService
    {
        void ConvertAccountingReschedulesToEuro();
    }

    public interface IEuroAccountingTemplatesConversionService
    {
        void ConvertTemplateBankAccounts();

        void ConvertBankAccountingTemplates();

        void ConvertAccountingTemplates();
    }

    public interface IAccountingRescheduleService
    {
    }

    public interface ISequencesService
    {
    }

    public interface ICompaniesService
    {
    }

    public interface IChartOfAccountsService
    {
    }
}
