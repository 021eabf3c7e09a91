/*
 * Declares the account category kinds, the configuration key that names the account collecting
 * currency differences, two empty data classes, and the object that carries the result of a euro
 * conversion.
 */
using System.Collections.Generic;
using Telbebex.Accounting.Core.Interfaces;

namespace Telbebex.Accounting.Core.Common.Constants
{
    public enum AccountCategoryType
    {
        Ordinary = 0,
        /// <summary>
        /// The values are explicit because Entities maps TypeIdentifier as a database column, where
        /// the stored integer decides the kind.
        /// </summary>
        CurrencyDifferenceCollecting = 1
    }

    public static class ConfigurationKey
    {
        public const string AccountForCollectingDifferences = "AccountForCollectingDifferences";
    }
}

namespace Telbebex.Accounting.Core.Common
{
    public class AccountingData : IAccountingData
    {
    }

    public class ConfigurationsData : IConfigurationsData
    {
    }

    public class EuroConversionResult
    {
        /// <summary>
        /// Starts as an empty dictionary, so callers can add entries without a null check; each
        /// entry pairs a debit difference with a credit difference.
        /// </summary>
        public Dictionary<string, (decimal debit, decimal credit)> DifferencesPerAccount { get; set; } = new Dictionary<string, (decimal debit, decimal credit)>();

        public decimal EuroDebitTotal { get; set; }

        public decimal EuroCreditTotal { get; set; }

        public decimal EuroDifferencesTotal { get; set; }
    }
}
