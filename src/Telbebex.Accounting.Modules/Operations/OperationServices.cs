/*
 * Moves accounting data from the non-euro chart of accounts onto its euro counterpart. Amounts are
 * divided by a fixed rate and rounded to cents, and account ids are swapped for each non-euro
 * account's MappedAccountID. Every service derives from one base that gives it the database
 * context, the 2026 financial year and a lookup from non-euro to mapped account ids. Each
 * conversion loads its rows with ToList, changes them in memory and ends with one SaveChanges.
 * ConvertAccountsInitialBalances collects rounding differences that SumAndEqualizeToAccount can
 * later book to one account, and ConcludeFinancialYear carries a year's closing balances into the
 * next year as initial balances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telbebex.Accounting.Core.Common;
using Telbebex.Accounting.Core.Interfaces.DatabaseServices;
using Telbebex.Accounting.Core.Interfaces.Model;
using Telbebex.Accounting.Core.Interfaces.Services;
using Telbebex.Accounting.Modules.DatabaseServices;
using Telbebex.Accounting.Modules.DatabaseServices.Model.LINQ;
using Telbebex.Accounting.Modules.Operations.Helpers;
using Unity;

namespace Telbebex.Accounting.Modules.Operations.Helpers
{
    public static class EuroConversionHelper
    {
        public const decimal Rate = 1.95583m;

        /// <summary>
        /// Rounds half-cents away from zero. For example, 1000 / 1.95583 = 511.2919… gives 511.29,
        /// and 100 gives 51.13.
        /// </summary>
        public static decimal ToEuro(decimal leva)
        {
            return Math.Round(leva / Rate, 2, MidpointRounding.AwayFromZero);
        }
    }
}

namespace Telbebex.Accounting.Modules.Operations.Services
{
    public abstract class EuroConversionServiceBase : DatabaseServiceBase
    {
        protected EuroConversionServiceBase(IUnityContainer container) : base(container)
        {
        }

        /// <summary>
        /// This is null when no financial year 2026 exists, and it queries the table again on each
        /// read.
        /// </summary>
        protected FinancialYear Year2026 => Context.GetTable<FinancialYear>().FirstOrDefault(f => f.Year == 2026);

        /// <summary>
        /// Reads the mappings once, so later changes to MappedAccountID are not seen by the
        /// returned function. Euro accounts are never keys, and any id without a mapping comes back
        /// unchanged, so applying the function twice gives the same result.
        /// </summary>
        protected Func<int, int> EuroAccountOf()
        {
            var mappings = Context.GetTable<Account>().Where(a => !a.IsEuro && a.MappedAccountID != null).ToDictionary(a => a.AccountID, a => a.MappedAccountID.Value);
            return id => mappings.TryGetValue(id, out int mapped) ? mapped : id;
        }
    }

    public class AccountingService : EuroConversionServiceBase, IAccountingService
    {
        public AccountingService(IUnityContainer container) : base(container)
        {
        }

        /// <summary>
        /// Repoints postings made after 2026 began that still use a mapped non-euro account. Only
        /// the account changes; amounts are left as they are. Initial-balance accountings are left
        /// out.
        /// </summary>
        public void UpdateWrongAccountingsToEuroChart()
        {
            var details = Context.GetTable<AccountingDetail>()
                .Where(d => !d.Accounting.IsInitialBalance && d.Accounting.FinancialYear.Year >= 2026 && !d.Account.IsEuro && d.Account.MappedAccountID != null)
                .ToList();
            foreach (var detail in details)
            {
                detail.Account = detail.Account.MappedAccount;
                // Copies the id from the newly assigned account so that both the navigation and
                // the foreign key name the same mapped account.
                detail.AccountID = detail.Account.AccountID;
            }
            SaveChanges();
        }

        public void ConcludeFinancialYear(IFinancialYear fromFinancialYear, IFinancialYear toFinancialYear)
        {
            if (fromFinancialYear == null || toFinancialYear == null)
            {
                return;
            }
            // A year from 2026 on is concluded on the euro chart, and earlier years on the
            // non-euro chart. The target year's existing initial balances for that chart are
            // deleted first, so a rerun replaces them instead of doubling them.
            var isEuro = ((FinancialYear)fromFinancialYear).Year >= 2026;
            container.Resolve<IAccountingDatabaseService>().DeleteAccountInitialBalancesWithStoredProcedure(toFinancialYear, isEuro);

            // The from-year's initial-balance accountings are not filtered out, so balances
            // carried in are carried on. The cast to decimal? lets details without a currency
            // detail give null. Grouping happens in memory after ToList.
            var balances = Context.GetTable<AccountingDetail>()
                .Where(d => d.Accounting.FinancialYearID == fromFinancialYear.FinancialYearID && d.Account.IsEuro == isEuro)
                .Select(d => new { d.AccountID, d.Accounting.DocumentID, d.Accounting.CompanyID, d.Amount, d.RefAmount, Currency = (decimal?)d.AccountingCurrencyDetail.CurrencyAmount })
                .ToList()
                .GroupBy(d => new { d.AccountID, d.DocumentID, d.CompanyID })
                .OrderBy(g => g.Key.AccountID).ThenBy(g => g.Key.DocumentID).ThenBy(g => g.Key.CompanyID);
            foreach (var group in balances)
            {
                var balance = group.Sum(d => d.Amount - d.RefAmount);
                if (balance == 0)
                {
                    continue;
                }
                // A detail with a non-zero Amount adds its currency amount and any other detail
                // subtracts it, and the sum takes the sign of the balance. For example, debit
                // currency 20 and credit currency 5 with a negative balance give -1 × (20 − 5) =
                // -15.
                var currency = group.Any(d => d.Currency.HasValue)
                    ? Math.Sign(balance) * group.Sum(d => (d.Amount != 0 ? 1 : -1) * (d.Currency ?? 0))
                    : (decimal?)null;
                // A positive balance becomes a debit and a negative one a credit. For example, a
                // balance of -30 is stored as debit 0 and credit 30.
                Context.AddInitialBalance(toFinancialYear.FinancialYearID, group.Key.AccountID, group.Key.DocumentID, group.Key.CompanyID,
                    Math.Max(balance, 0), Math.Max(-balance, 0), currency);
            }
            SaveChanges();
        }
    }

    public class AccountsEuroConversionService : EuroConversionServiceBase, IAccountsEuroConversionService
    {
        public AccountsEuroConversionService(IUnityContainer container) : base(container)
        {
        }

        /// <summary>
        /// Deleting the 2026 euro initial balances first makes a rerun rebuild them from the
        /// unchanged non-euro ones.
        /// </summary>
        public EuroConversionResult ConvertAccountsInitialBalances()
        {
            var result = new EuroConversionResult();
            var year = Year2026;
            if (year == null)
            {
                return result;
            }
            container.Resolve<IAccountingDatabaseService>().DeleteAccountInitialBalancesWithStoredProcedure(year, true);
            var initialBalances = Context.GetTable<AccountInitialBalance>().Where(b => b.FinancialYearID == year.FinancialYearID && !b.Account.IsEuro).ToList();
            var details = Context.GetTable<AccountingDetail>()
                .Where(d => d.Accounting.FinancialYearID == year.FinancialYearID && d.Accounting.IsInitialBalance && !d.Account.IsEuro)
                .ToLookup(d => d.AccountingID);

            // Keyed by euro account number, so several non-euro accounts mapped to one euro
            // account share a slot. The slots hold the non-euro debit, the non-euro credit, the
            // rounded euro debit and the rounded euro credit.
            var sums = new Dictionary<string, decimal[]>();
            foreach (var balance in initialBalances.Where(b => b.Account.MappedAccount != null).OrderBy(b => b.AccountInitialBalanceID))
            {
                var euroAccount = balance.Account.MappedAccount;
                // Each detail is converted on its own, so rounding happens per detail, not per
                // account. The currency amount is copied without conversion.
                foreach (var detail in details[balance.AccountingID].Where(d => d.AccountID == balance.AccountID))
                {
                    var debit = EuroConversionHelper.ToEuro(detail.Amount);
                    var credit = EuroConversionHelper.ToEuro(detail.RefAmount);
                    Context.AddInitialBalance(year.FinancialYearID, euroAccount.AccountID, balance.DocumentID, balance.CompanyID, debit, credit, detail.AccountingCurrencyDetail?.CurrencyAmount);
                    if (!sums.TryGetValue(euroAccount.Number, out var sum))
                    {
                        sums[euroAccount.Number] = sum = new decimal[4];
                    }
                    sum[0] += detail.Amount;
                    sum[1] += detail.RefAmount;
                    sum[2] += debit;
                    sum[3] += credit;
                    result.EuroDebitTotal += debit;
                    result.EuroCreditTotal += credit;
                }
            }
            SaveChanges();

            foreach (var sum in sums)
            {
                // Compares converting the account's total with the sum of the per-detail
                // conversions. For example, two details of 0.01 each round to 0.01, giving 0.02 in
                // total, but ToEuro(0.02) = 0.01, so the debit difference is -0.01.
                var difference = (debit: EuroConversionHelper.ToEuro(sum.Value[0]) - sum.Value[2], credit: EuroConversionHelper.ToEuro(sum.Value[1]) - sum.Value[3]);
                if (difference.debit != 0 || difference.credit != 0)
                {
                    result.DifferencesPerAccount[sum.Key] = difference;
                }
            }
            // A positive value means the converted debits exceed the converted credits.
            result.EuroDifferencesTotal = result.EuroDebitTotal - result.EuroCreditTotal;
            return result;
        }

        public EuroConversionResult SumAndEqualizeToAccount(EuroConversionResult result, IAccount account)
        {
            var difference = result.EuroDifferencesTotal;
            // Without an account or a difference, the same instance is returned unchanged.
            if (account == null || difference == 0)
            {
                return result;
            }
            // Books the difference on the opposite side, with no document or company. For example,
            // debits of 645.96 against credits of 645.95 give a difference of 0.01, which is added
            // as a credit so both totals become 645.96.
            Context.AddInitialBalance(Year2026.FinancialYearID, account.AccountID, null, null, Math.Max(-difference, 0), Math.Max(difference, 0), null);
            SaveChanges();
            return new EuroConversionResult
            {
                DifferencesPerAccount = result.DifferencesPerAccount,
                EuroDebitTotal = result.EuroDebitTotal + Math.Max(-difference, 0),
                EuroCreditTotal = result.EuroCreditTotal + Math.Max(difference, 0),
                EuroDifferencesTotal = 0
            };
        }
    }

    public class FixedAssetsEuroConversionService : EuroConversionServiceBase, IFixedAssetsEuroConversionService
    {
        public FixedAssetsEuroConversionService(IUnityContainer container) : base(container)
        {
        }

        public void ConvertFixedAssetsEur()
        {
            foreach (var asset in Context.GetTable<FixedAsset>().Where(a => !a.IsEuro).ToList())
            {
                asset.Value = EuroConversionHelper.ToEuro(asset.Value);
                asset.Depreciation = EuroConversionHelper.ToEuro(asset.Depreciation);
                // The IsEuro flag makes a rerun skip assets that were already converted, so their
                // values are not divided twice.
                asset.IsEuro = true;
            }
            SaveChanges();
        }
    }

    public class AccountingReschedulesEuroConversionService : EuroConversionServiceBase, IAccountingReschedulesEuroConversionService
    {
        public AccountingReschedulesEuroConversionService(IUnityContainer container) : base(container)
        {
        }

        public void ConvertAccountingReschedulesToEuro()
        {
            var euroAccountOf = EuroAccountOf();
            foreach (var reschedule in Context.GetTable<AccountingReschedule>().Where(r => !r.IsEuro).ToList())
            {
                // Both the amount and the account are moved, and IsEuro keeps a second run from
                // touching the row again.
                reschedule.Amount = EuroConversionHelper.ToEuro(reschedule.Amount);
                reschedule.AccountID = euroAccountOf(reschedule.AccountID);
                reschedule.IsEuro = true;
            }
            SaveChanges();
        }
    }

    public class EuroAccountingTemplatesConversionService : EuroConversionServiceBase, IEuroAccountingTemplatesConversionService
    {
        public EuroAccountingTemplatesConversionService(IUnityContainer container) : base(container)
        {
        }

        /// <summary>
        /// No flag marks converted templates; a rerun is harmless because euro account ids pass
        /// through the lookup unchanged.
        /// </summary>
        public void ConvertTemplateBankAccounts()
        {
            var euroAccountOf = EuroAccountOf();
            foreach (var template in Context.GetTable<AccountingTemplate>().Where(t => t.BankAccountID != null).ToList())
            {
                template.BankAccountID = euroAccountOf(template.BankAccountID.Value);
            }
            SaveChanges();
        }

        public void ConvertBankAccountingTemplates()
        {
            ConvertTemplates(true);
        }

        public void ConvertAccountingTemplates()
        {
            ConvertTemplates(false);
        }

        private void ConvertTemplates(bool isBank)
        {
            var euroAccountOf = EuroAccountOf();
            // Only the debit and credit accounts are mapped here; the bank account is handled by
            // ConvertTemplateBankAccounts.
            foreach (var template in Context.GetTable<AccountingTemplate>().Where(t => t.IsBank == isBank).ToList())
            {
                template.DebitAccountID = euroAccountOf(template.DebitAccountID);
                template.CreditAccountID = euroAccountOf(template.CreditAccountID);
            }
            SaveChanges();
        }
    }

    public class AccountingRescheduleService : IAccountingRescheduleService
    {
    }
}
