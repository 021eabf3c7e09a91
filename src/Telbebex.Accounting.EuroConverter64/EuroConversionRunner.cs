/*
 * Converts an accounting database from a leva chart of accounts to a euro chart, with Run driving
 * every step. Run builds a Unity container over one connection string. It maps leva accounts to
 * euro accounts, optionally guided by a JSON relations file, and copies company links onto the
 * mapped euro accounts. It then concludes 2025 into 2026 and calls the euro conversion services
 * for initial balances, fixed assets, templates and reschedules, reporting percentage progress.
 * Payment details tied to 2026 initial-balance accountings are captured first and re-created
 * afterwards against the new balances, matched by a composite text key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Telbebex.Accounting.Core.Common;
using Telbebex.Accounting.Core.Common.Constants;
using Telbebex.Accounting.Core.Interfaces;
using Telbebex.Accounting.Core.Interfaces.DatabaseServices;
using Telbebex.Accounting.Core.Interfaces.Model;
using Telbebex.Accounting.Core.Interfaces.Services;
using Telbebex.Accounting.Modules.DatabaseServices;
using Telbebex.Accounting.Modules.DatabaseServices.Model.LINQ;
using Telbebex.Accounting.Modules.Nomenclatures.Services;
using Telbebex.Accounting.Modules.Operations.Helpers;
using Telbebex.Accounting.Modules.Operations.Services;
using Telbebex.Accounting.Modules.Configuration.Services;
using Telbebex.Framework.Configuration.Services;
using Telbebex.Framework.Core.Interfaces.Common;
using Telbebex.Framework.Core.Interfaces.DatabaseServices;
using Telbebex.Framework.Core.Interfaces.DataContext;
using Telbebex.Framework.Core.Interfaces.Helpers;
using Telbebex.Framework.Core.Interfaces.Services;
using Telbebex.Framework.DatabaseServices.Model.LINQ;
using Telbebex.Framework.ShellServices.Services;
using Telbebex.Framework.WebServices.Services;
using Microsoft.Practices.Composite.Events;
using CommonServiceLocator;
using Unity;
using Unity.Lifetime;
using Unity.ServiceLocation;
using Newtonsoft.Json;

namespace Telbebex.Accounting.EuroConverter64
{
    /// <summary>
    /// Holds the run options and the state shared by the conversion steps. Run must call
    /// LoadAccountRelations and InitializeContainer before anything that uses _accountRelations or
    /// _container.
    /// </summary>
    public class EuroConversionRunner
    {
        private readonly string _connectionString;
        private readonly string _relationsFilePath;
        /// <summary>
        /// When set, Run looks up this user and makes it the active user before any service does
        /// work. When null, no active user is assigned here.
        /// </summary>
        private readonly int? _userId;
        private readonly bool _convertFixedAssets;
        private readonly bool _convertTemplates;
        private readonly bool _convertReschedules;
        /// <summary>
        /// Receives the stage name, the stage percentage and the overall percentage for each step,
        /// and also the final result or the error message.
        /// </summary>
        private readonly ProgressReporter _progressReporter;

        /// <summary>
        /// Stays null until InitializeContainer runs. After that it is the only source of services
        /// and data contexts for the whole run.
        /// </summary>
        private IUnityContainer _container;
        /// <summary>
        /// Set by LoadAccountRelations to a non-null list, which is empty when there is no usable
        /// file. Read both by SaveMappingAccounts and by the difference-account lookup in Run.
        /// </summary>
        private List<AccountRelationData> _accountRelations;

        /// <summary>
        /// Only stores the options. No file, database or container work happens until Run is
        /// called.
        /// </summary>
        public EuroConversionRunner(
            string connectionString,
            string relationsFilePath,
            int? userId,
            bool convertFixedAssets,
            bool convertTemplates,
            bool convertReschedules,
            ProgressReporter progressReporter)
        {
            _connectionString = connectionString;
            _relationsFilePath = relationsFilePath;
            _userId = userId;
            _convertFixedAssets = convertFixedAssets;
            _convertTemplates = convertTemplates;
            _convertReschedules = convertReschedules;
            _progressReporter = progressReporter;
        }

        /// <summary>
        /// Returns 0 on success. On any exception it reports the message and returns 2 if the
        /// message contains "SQL" or "database", otherwise 1. Everything the run did before the
        /// exception is left as it is.
        /// </summary>
        public int Run()
        {
            try
            {
                LoadAccountRelations();
                InitializeContainer();

                // If the id does not match a user, the run continues without setting an active
                // user.
                if (_userId.HasValue)
                {
                    var user = _container.Resolve<IUsersDatabaseServiceBase>().GetUser(_userId.Value);
                    if (user != null)
                    {
                        _container.Resolve<IUsersServiceBase>().ActiveUser = user;
                    }
                }

                var accountingDatabaseService = _container.Resolve<IAccountingDatabaseService>();
                var chartOfAccountsService = _container.Resolve<IChartOfAccountsDatabaseService>();
                var accountingService = _container.Resolve<IAccountingService>();
                var companiesDatabaseService = _container.Resolve<ICompaniesDatabaseService>();
                var configurationService = _container.Resolve<IConfigurationServiceBase>();
                var applicationDatabaseService = _container.Resolve<IApplicationDatabaseService>();

                // The two financial years are fixed: 2025 is concluded into 2026, and 2026 is the
                // year whose initial balances get rebuilt.
                var financialYear2025 = accountingDatabaseService.GetFinancialYear(2025);
                var financialYear2026 = accountingDatabaseService.GetFinancialYear(2026);

                // Snapshots the 2026 payment details that reference an initial-balance accounting
                // on either side. This happens before the mapping and the year conclusion, so the
                // details can be re-linked to the balances that exist afterwards.
                var oldPaymentDetails = accountingDatabaseService
                    .GetAccountingPaymentDetails(financialYear2026, true)
                    .Where(a => a.PaymentAccounting.IsInitialBalance || a.RefAccounting.IsInitialBalance)
                    .ToList();

                // Collects the ids of only those sides of each detail that are initial balances. A
                // detail whose payment side is an initial balance but whose ref side is not
                // contributes just PaymentAccountingID.
                var accountingIdsHashSet = oldPaymentDetails
                    .Where(p => p.RefAccounting.IsInitialBalance).Select(a => a.RefAccountingID)
                    .Union(oldPaymentDetails.Where(p => p.PaymentAccounting.IsInitialBalance).Select(a => a.PaymentAccountingID))
                    .Distinct()
                    .ToHashSet();

                // Keeps only the old balances that have both a document and a company and that are
                // referenced by a captured payment detail. These are the balances whose keys are
                // later matched against the new ones.
                var oldInitialBalances = accountingDatabaseService.GetAccountInitialBalancesWithEagerLoading(financialYear2026, true)
                    .Where(aib => aib.DocumentID != null && aib.CompanyID != null && accountingIdsHashSet.Contains(aib.AccountingID))
                    .ToList();

                // Loads the accounting details of the old balances now, while they still exist.
                // The restore step needs them both to build the old keys and to recognise details
                // that still point at an old accounting.
                var oldBalancesAccountingDetailsById = accountingDatabaseService
                    .GetInitialBalanceAccountingDetailsWithCurrencyDetails(oldInitialBalances.Select(b => b.AccountingID).ToList(), financialYear2026, true);

                // Order matters: LinkCompanyToEuroAccounts reads the MappedAccount values that
                // SaveMappingAccounts saves.
                SaveMappingAccounts(chartOfAccountsService, accountingDatabaseService, configurationService);
                LinkCompanyToEuroAccounts(chartOfAccountsService, companiesDatabaseService);

                accountingService.UpdateWrongAccountingsToEuroChart();
                accountingService.ConcludeFinancialYear(financialYear2025, financialYear2026);

                if (_convertFixedAssets)
                {
                    _progressReporter.ReportStageProgress("Depreciation", 1, 10);
                    _container.Resolve<IFixedAssetsEuroConversionService>().ConvertFixedAssetsEur();
                    _progressReporter.ReportStageProgress("Depreciation", 100, 20);
                }

                // Gives the overall progress base: 30 when fixed assets are converted and 21 when
                // they are not. Every later stage offsets from this value.
                int progressBase = 20 + (_convertFixedAssets ? 10 : 1);
                _progressReporter.ReportStageProgress("Balances", 0, progressBase);

                var accountsConversionService = _container.Resolve<IAccountsEuroConversionService>();
                var conversionResult = accountsConversionService.ConvertAccountsInitialBalances();

                _progressReporter.ReportStageProgress("Balances", 70, progressBase + 7);

                var templateConversionService = _container.Resolve<IEuroAccountingTemplatesConversionService>();
                templateConversionService.ConvertTemplateBankAccounts();
                templateConversionService.ConvertBankAccountingTemplates();

                if (_convertTemplates)
                {
                    // Example with fixed assets converted: the base is 30, so templates report
                    // from 40 to 50.
                    int templatesProgress = progressBase + 10;
                    _progressReporter.ReportStageProgress("Templates", 0, templatesProgress);
                    templateConversionService.ConvertAccountingTemplates();
                    _progressReporter.ReportStageProgress("Templates", 100, templatesProgress + 10);
                }

                if (_convertReschedules)
                {
                    // The reschedules stage starts after the templates slot only when templates
                    // ran. With a base of 30 it runs from 50 to 60 when templates ran, and from 40
                    // to 50 when they did not.
                    int reschedulesProgress = progressBase + 10 + (_convertTemplates ? 10 : 0);
                    _progressReporter.ReportStageProgress("Reschedules", 0, reschedulesProgress);
                    _container.Resolve<IAccountingReschedulesEuroConversionService>().ConvertAccountingReschedulesToEuro();
                    _progressReporter.ReportStageProgress("Reschedules", 100, reschedulesProgress + 10);
                }

                // Uses the same fixed Description text as SaveMappingAccounts. If there is no such
                // relation, or its euro number is empty, differenceCollectingAccount stays null
                // when passed to SumAndEqualizeToAccount.
                var differenceAccountNumber = _accountRelations.FirstOrDefault(a => a.Description == "Сметка за обиране на разлики")?.AccountEurNumber;
                IAccount differenceCollectingAccount = null;
                if (!string.IsNullOrEmpty(differenceAccountNumber))
                {
                    differenceCollectingAccount = chartOfAccountsService.GetAccountByNumber(differenceAccountNumber, true);
                }

                conversionResult = accountsConversionService.SumAndEqualizeToAccount(conversionResult, differenceCollectingAccount);

                // Example with all three options on: 30 + 10 + 10 + 10 = 60. The differences stage
                // then reports 60 to 65, and the optimize stage starts at 65.
                var afterConversionsProgress = progressBase + 10 + (_convertTemplates ? 10 : 0) + (_convertReschedules ? 10 : 0);
                _progressReporter.ReportStageProgress("Balances", 100, afterConversionsProgress);

                var differencesProgress = afterConversionsProgress;
                _progressReporter.ReportStageProgress("Differences", 0, differencesProgress);
                _progressReporter.ReportStageProgress("Differences", 100, differencesProgress + 5);

                // Persists the conversion before the restore step reads the new 2026 initial
                // balances from the database.
                accountingDatabaseService.SaveChanges();

                // Must run after the SaveChanges above and before the deletions below, so the new
                // balances exist and the old details are still in hand.
                RestoreInitialBalancesAccountingPaymentDetails(oldPaymentDetails, oldInitialBalances, oldBalancesAccountingDetailsById, financialYear2026);

                var optimizeProgress = differencesProgress + 5;
                _progressReporter.ReportStageProgress("Optimize", 0, optimizeProgress);

                // Rebuilds the data context on the same connection string before the cleanup calls
                // run.
                applicationDatabaseService.ReInitializeContext(_connectionString);
                accountingDatabaseService.DeleteAccountInitialBalancesWithStoredProcedure(financialYear2026, false);
                accountingDatabaseService.DeleteInitialBalanceAccountingsWithoutInitialBalances(financialYear2026);

                _progressReporter.ReportStageProgress("Optimize", 100, 100);

                _progressReporter.ReportDoneWithResult(
                    conversionResult.DifferencesPerAccount,
                    conversionResult.EuroDebitTotal,
                    conversionResult.EuroCreditTotal,
                    conversionResult.EuroDifferencesTotal,
                    differenceAccountNumber
                );

                return 0;
            }
            catch (Exception ex)
            {
                _progressReporter.ReportError(ex.Message);
                return ex.Message.Contains("SQL") || ex.Message.Contains("database") ? 2 : 1;
            }
        }

        /// <summary>
        /// Leaves an empty list when no path is given, when the file does not exist, or when the
        /// JSON is the literal null. Malformed JSON throws, and Run catches that as a failed run.
        /// </summary>
        private void LoadAccountRelations()
        {
            if (string.IsNullOrEmpty(_relationsFilePath) || !File.Exists(_relationsFilePath))
            {
                _accountRelations = new List<AccountRelationData>();
                return;
            }

            string json = File.ReadAllText(_relationsFilePath);
            _accountRelations = JsonConvert.DeserializeObject<List<AccountRelationData>>(json) ?? new List<AccountRelationData>();
        }

        #region SaveMappingAccounts

        /// <summary>
        /// Runs in two passes. The first maps every leva account to the euro account with the same
        /// number and product. The second applies the relations file on top and stores the
        /// difference-collecting account number in the database configuration. Accounts in the
        /// currency-difference-collecting category are left unmapped by the first pass.
        /// </summary>
        private void SaveMappingAccounts(IChartOfAccountsDatabaseService chartOfAccountsService,
                                         IAccountingDatabaseService accountingDatabaseService,
                                         IConfigurationServiceBase configurationService)
        {
            var allAccounts = chartOfAccountsService.GetAllAccounts(false);
            var allAccountsEur = chartOfAccountsService.GetAllAccounts(true);

            var differenceCollectingAccountIds = allAccounts
                .Where(a => a.AccountCategory != null && a.AccountCategory.TypeIdentifier == AccountCategoryType.CurrencyDifferenceCollecting)
                .Select(a => a.AccountID);

            // A leva account with no euro counterpart of the same number and product gets a null
            // MappedAccount. Two accounts with null products match each other, because both sides
            // then compare as null.
            foreach (var levaAccount in allAccounts)
            {
                if (differenceCollectingAccountIds.Contains(levaAccount.AccountID))
                {
                    continue;
                }
                levaAccount.MappedAccount = allAccountsEur.FirstOrDefault(a =>
                    a.Number == levaAccount.Number
                    && a.Product?.ProductID == levaAccount.Product?.ProductID);
            }
            // Saves the number-based mapping even when the early return below skips the relations
            // file.
            chartOfAccountsService.SaveChanges();

            var financialYear = accountingDatabaseService.GetFinancialYear(2025);
            // When there are no leva initial balances and no 2025 accountings, the relations file
            // and the configuration setting are not applied at all.
            if (!allAccounts.Any(a => a.AccountInitialBalances.Any())
                && !accountingDatabaseService.HasAccountingsForYear(financialYear))
            {
                return;
            }

            foreach (var relation in _accountRelations)
            {
                if (string.IsNullOrEmpty(relation.AccountEurNumber))
                {
                    continue;
                }
                // Relations whose euro number is not found in the euro chart are skipped silently.
                var accountEur = chartOfAccountsService.GetAccountByNumber(relation.AccountEurNumber, true);
                if (accountEur == null)
                    continue;

                IAccount accountLeva = null;
                if (!string.IsNullOrEmpty(relation.AccountLevaNumber))
                {
                    // A null AccountLevaProductID matches the first leva account with that number,
                    // whatever its product. Otherwise both number and product must match.
                    accountLeva = allAccounts.FirstOrDefault(a =>
                        a.Number == relation.AccountLevaNumber
                        && (relation.AccountLevaProductID == null
                            || a.Product?.ProductID == relation.AccountLevaProductID));
                }

                // Mapping is updated in both directions, euro to leva and leva to euro.
                // accountLeva can still be null here when the relation has no leva number or no
                // leva account matches.
                chartOfAccountsService.UpdateMappingAccount(accountEur, accountLeva, true);
                chartOfAccountsService.UpdateMappingAccount(accountLeva, accountEur, false);
            }

            // This is the same description that Run looks up to pick the difference-collecting
            // account.
            var accountRelationCollectingInExchangeDifferences = _accountRelations
                .FirstOrDefault(a => a.Description == "Сметка за обиране на разлики");

            if (accountRelationCollectingInExchangeDifferences != null && !string.IsNullOrEmpty(accountRelationCollectingInExchangeDifferences.AccountEurNumber))
            {
                configurationService.SetDatabaseConfigurationWithoutUser(ConfigurationKey.AccountForCollectingDifferences, accountRelationCollectingInExchangeDifferences.AccountEurNumber);
            }

            chartOfAccountsService.SaveChanges();
        }

        #endregion

        #region LinkCompanyToEuroAccounts

        /// <summary>
        /// For every leva account linked to an existing company, links the same company to the leva
        /// account's mapped euro account if that pair is not already present. New pairs go to
        /// BulkInsertCompanyAccounts. For example, company 5 linked to leva account 100, which maps
        /// to euro account 900, yields (5, 900) unless company 5 already has 900.
        /// </summary>
        private void LinkCompanyToEuroAccounts(IChartOfAccountsDatabaseService chartOfAccountsService, ICompaniesDatabaseService companiesDatabaseService)
        {
            var allAccounts = chartOfAccountsService.GetAllAccounts(false);

            var allCompanies = companiesDatabaseService.GetAllCompanies();
            var allCompanyAccounts = companiesDatabaseService.GetAllCompanyAccounts();
            var companyAccountsByAccountID = allCompanyAccounts.ToLookup(ca => ca.AccountID);
            var companiesByID = allCompanies.ToDictionary(c => c.CompanyID);

            // Keeps accounts that have at least one company link whose company still exists in the
            // companies list.
            var matchingAccounts = allAccounts.Where(a =>
                companyAccountsByAccountID.Contains(a.AccountID)
                && companyAccountsByAccountID[a.AccountID].Any(ca => companiesByID.ContainsKey(ca.CompanyID))
            );

            if (matchingAccounts == null || !matchingAccounts.Any())
            {
                return;
            }


            // Seeds each company's set with its current account ids so that existing links are
            // never re-inserted.
            var existingPairsByCompanyID = allCompanyAccounts
            .GroupBy(ca => ca.CompanyID)
            .ToDictionary(g => g.Key, g => new HashSet<int>(g.Select(ca => ca.AccountID)));

            var companyAccountsToInsert = new List<(int CompanyID, int AccountID)>();

            foreach (var account in matchingAccounts)
            {
                var mappedAccount = account.MappedAccount;
                if (mappedAccount == null || mappedAccount.AccountID == 0)
                    continue;

                foreach (var companyAccount in companyAccountsByAccountID[account.AccountID])
                {
                    if (!companiesByID.TryGetValue(companyAccount.CompanyID, out var company))
                        continue;

                    if (!existingPairsByCompanyID.TryGetValue(company.CompanyID, out var existingAccounts))
                    {
                        // A company with no existing links gets a fresh set. It is registered in
                        // the dictionary so that later accounts for the same company see pairs
                        // added earlier.
                        existingAccounts = new HashSet<int>();
                        existingPairsByCompanyID[company.CompanyID] = existingAccounts;
                    }

                    // HashSet.Add returns false for a pair already present or already queued. Two
                    // leva accounts that map to one euro account therefore queue the pair only
                    // once per company.
                    if (existingAccounts.Add(mappedAccount.AccountID))
                    {
                        companyAccountsToInsert.Add((company.CompanyID, mappedAccount.AccountID));
                    }
                }
            }

            if (companyAccountsToInsert.Any())
            {
                BulkInsertCompanyAccounts(companyAccountsToInsert);
            }
        }


        /// <summary>
        /// Writes the pairs straight to the CompanyAccounts table over its own connection,
        /// bypassing the data context. Rows with AccountID 0 are dropped, and nothing is sent when
        /// no rows remain.
        /// </summary>
        private void BulkInsertCompanyAccounts(List<(int CompanyID, int AccountID)> companyAccountsToInsert)
        {
            if (companyAccountsToInsert == null || !companyAccountsToInsert.Any())
            {
                return;
            }

            using (var sqlConnection = new SqlConnection(_connectionString))
            {
                sqlConnection.Open();

                using (var bulkCopy = new SqlBulkCopy(sqlConnection))
                {
                    bulkCopy.DestinationTableName = "CompanyAccounts";
                    // Sends rows in batches of 5000, with a 300-second timeout for the whole copy.
                    bulkCopy.BatchSize = 5000;
                    bulkCopy.BulkCopyTimeout = 300;

                    using (var dataTable = new DataTable())
                    {
                        dataTable.Columns.Add("CompanyID", typeof(int));
                        dataTable.Columns.Add("AccountID", typeof(int));

                        foreach (var item in companyAccountsToInsert)
                        {
                            if (item.AccountID != 0)
                            {
                                var row = dataTable.NewRow();
                                row["CompanyID"] = item.CompanyID;
                                row["AccountID"] = item.AccountID;
                                dataTable.Rows.Add(row);
                            }
                        }

                        if (dataTable.Rows.Count > 0)
                        {
                            // Columns are mapped by name, so the destination table needs CompanyID
                            // and AccountID columns. Any other columns get their database
                            // defaults.
                            bulkCopy.ColumnMappings.Add("CompanyID", "CompanyID");
                            bulkCopy.ColumnMappings.Add("AccountID", "AccountID");
                            bulkCopy.WriteToServer(dataTable);
                        }
                    }
                }
            }
        }

        #endregion

        #region InitializeContainer

        /// <summary>
        /// Builds a fresh Unity container and installs it as the global ServiceLocator provider, so
        /// code that resolves through ServiceLocator receives these same registrations. Types
        /// registered with ContainerControlledLifetimeManager, and every RegisterInstance call,
        /// give one shared instance. Plain RegisterType registrations create a new object on each
        /// Resolve.
        /// </summary>
        private void InitializeContainer()
        {
            _container = new UnityContainer();
            var unityServiceLocator = new UnityServiceLocator(_container);
            ServiceLocator.SetLocatorProvider(() => unityServiceLocator);

            // Registers the container itself so services that take IUnityContainer get this one.
            _container.RegisterInstance<IUnityContainer>(_container);

            _container.RegisterType<IEventAggregator, EventAggregator>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IProductIdentifiers, ProductIdentifiers>(new ContainerControlledLifetimeManager());

            var currentConfigurationDataContext = new ConfigurationDataContext(_connectionString);
            _container.RegisterInstance<IConfigurationDataContext>(currentConfigurationDataContext, new ContainerControlledLifetimeManager());

            var conversionDataContext = new AccountingDataContext(_connectionString);
            // A CommandTimeout of 0 removes the command time limit for queries on this context,
            // which the long conversion statements run through.
            conversionDataContext.CommandTimeout = 0;
            _container.RegisterInstance<IApplicationDataContext>(conversionDataContext, new ContainerControlledLifetimeManager());

            _container.RegisterType<ICustomExceptionHandler, SimpleExceptionHandler>(new ContainerControlledLifetimeManager());

            // The data contexts and the exception handler are registered before Initialize, so
            // they are available to whatever the module registers or resolves.
            var databaseModule = new Telbebex.Accounting.Modules.DatabaseServices.DatabaseServicesModule(_container);
            databaseModule.Initialize();

            _container.RegisterType<IPermissionsService, PermissionsService>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IConfigurationServiceBase, ConfigurationServiceBase>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IEncryptionService, EncryptionService>();
            _container.RegisterInstance<IUsersServiceBase>(new Telbebex.Accounting.Modules.Configuration.Services.UsersService(_container));
            _container.RegisterInstance<IAccountingData>(new AccountingData());
            _container.RegisterInstance<IConfigurationsData>(new ConfigurationsData());
            _container.RegisterInstance<ICacheService>(new CacheService(_container));
            _container.RegisterType<ISequencesService, SequencesService>();
            _container.RegisterType<ICompaniesService, CompaniesService>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IAccountsEuroConversionService, AccountsEuroConversionService>();
            _container.RegisterType<IFixedAssetsEuroConversionService, FixedAssetsEuroConversionService>();
            _container.RegisterType<IEuroAccountingTemplatesConversionService, EuroAccountingTemplatesConversionService>();
            _container.RegisterType<IAccountingRescheduleService, AccountingRescheduleService>();
            _container.RegisterType<IAccountingReschedulesEuroConversionService, AccountingReschedulesEuroConversionService>();
            _container.RegisterType<IAccountingService, AccountingService>();
            _container.RegisterType<IChartOfAccountsService, ChartOfAccountsService>();
            _container.RegisterInstance<ILoggerService>(new LoggerService("Telbebex\\Delta Pro\\", "Delta Pro.log", _container));
        }

        #endregion

        #region RestoreInitialBalancesAccountingPaymentDetails

        /// <summary>
        /// Re-creates captured payment details against the 2026 initial balances that exist after
        /// conversion. Each old balance and new balance gets a key built from document, company,
        /// account and summed amounts, and an old balance with the same key as a new one counts as
        /// matched. Only clones whose two sides no longer point at an old initial-balance
        /// accounting are added. Does nothing when either captured list is empty.
        /// </summary>
        private void RestoreInitialBalancesAccountingPaymentDetails(
        IEnumerable<IAccountingPaymentDetail> oldPaymentDetails,
        IEnumerable<IAccountInitialBalance> oldInitialBalances,
        Dictionary<int, List<IAccountingDetail>> oldBalancesAccountingDetailsById,
        IFinancialYear financialYear)
        {
            if (oldPaymentDetails == null || !oldPaymentDetails.Any() || oldInitialBalances == null || !oldInitialBalances.Any())
            {
                return;
            }

            var accountingDatabaseService = _container.Resolve<IAccountingDatabaseService>();

            // Limits the new balances to accounts that appear in the captured payment details.
            var accountsHashSet = oldPaymentDetails
                .Select(d => d.Account)
                .Distinct()
                .ToHashSet();

            var newInitialBalances = accountingDatabaseService.GetAccountInitialBalancesWithEagerLoading(financialYear, true)
                .Where(b => accountsHashSet.Contains(b.Account))
                .ToList();

            var accountingIds = oldInitialBalances
                .Select(b => b.AccountingID)
                .Union(newInitialBalances.Select(b => b.AccountingID))
                .Distinct()
                .ToList();

            var newBalancesAccountingDetails = accountingDatabaseService
                .GetInitialBalanceAccountingDetailsWithCurrencyDetails(accountingIds, financialYear, true);

            // Merges old and new detail groups. An old entry wins when both contain the same
            // accounting id, because old keys must reflect the amounts captured before conversion.
            var accountingDetailsByAccountingId = oldBalancesAccountingDetailsById.Concat(newBalancesAccountingDetails.Where(d => !oldBalancesAccountingDetailsById.ContainsKey(d.Key)))
                .ToDictionary(gvp => gvp.Key, gvp => gvp.Value);

            // Keyed by the old balance's Accounting object, which is the same kind of value the
            // loop passes in from PaymentAccounting and RefAccounting.
            var oldInitialBalanceKeysMap = oldInitialBalances.ToDictionary(
                k => k.Accounting,
                v => GetAccountInitialBalanceKey(v, accountingDetailsByAccountingId));

            // Group by key and take first entry to avoid ArgumentException on duplicate keys
            var newInitialBalancesByKey = newInitialBalances
                .GroupBy(k => GetAccountInitialBalanceKey(k, accountingDetailsByAccountingId))
                .ToDictionary(g => g.Key, g => g.First());

            var saveCounter = 0;
            foreach (var paymentDetail in oldPaymentDetails)
            {
                IAccountingPaymentDetail newPaymentDetail = null;
                // The payment side is re-pointed only when it is an initial balance of this year
                // and its old key has a new balance with identical document, company, account and
                // amounts. If any part of this fails, that side keeps its old id.
                if (paymentDetail.PaymentAccounting.IsInitialBalance && paymentDetail.PaymentAccounting.FinancialYear == financialYear
                    && oldInitialBalanceKeysMap.TryGetValue(paymentDetail.PaymentAccounting, out string initialBalancePaymentKey) && newInitialBalancesByKey.TryGetValue(initialBalancePaymentKey, out var paymentAccountingInitialBalanceNew))
                {
                    if (newPaymentDetail == null)
                        newPaymentDetail = CloneAccountingPaymentDetail(paymentDetail);

                    newPaymentDetail.PaymentAccountingID = paymentAccountingInitialBalanceNew.AccountingID;
                }

                // Handles the ref side independently of the payment side, reusing the clone if the
                // payment side already created one.
                if (paymentDetail.RefAccounting.IsInitialBalance && paymentDetail.RefAccounting.FinancialYear == financialYear
                        && oldInitialBalanceKeysMap.TryGetValue(paymentDetail.RefAccounting, out string initialBalanceRefKey) && newInitialBalancesByKey.TryGetValue(initialBalanceRefKey, out var refAccountingInitialBalanceNew))
                {
                    if (newPaymentDetail == null)
                        newPaymentDetail = CloneAccountingPaymentDetail(paymentDetail);

                    newPaymentDetail.RefAccountingID = refAccountingInitialBalanceNew.AccountingID;
                }

                // A clone is added only when neither side still points at a captured old
                // initial-balance accounting. If one side was re-pointed but the other failed to
                // match, the detail is dropped.
                if (newPaymentDetail != null
                    && !oldBalancesAccountingDetailsById.ContainsKey(newPaymentDetail.PaymentAccountingID)
                    && !oldBalancesAccountingDetailsById.ContainsKey(newPaymentDetail.RefAccountingID))
                {
                    accountingDatabaseService.AddPaymentDetail(newPaymentDetail);
                    saveCounter++;
                }

                // Saves after every 500 added details so the pending change set stays bounded. The
                // final SaveChanges below flushes the remainder.
                if (saveCounter >= 500)
                {
                    accountingDatabaseService.SaveChanges();
                    saveCounter = 0;
                }
            }

            accountingDatabaseService.SaveChanges();
        }

        /// <summary>
        /// Builds the matching key as
        /// DocumentID|CompanyID|AccountID|amount|refAmount|currencyAmount, with each sum to six
        /// decimals. For example, document 12, company 7, account 401 and details totalling 150.5
        /// give "12|7|401|150.500000|0.000000|0.000000". A balance with no entry in the dictionary
        /// sums to zeros, and a detail without currency data adds 0 to the currency sum.
        /// </summary>
        private string GetAccountInitialBalanceKey(IAccountInitialBalance accountInitialBalance, Dictionary<int, List<IAccountingDetail>> accountingDetailsByAccountingId)
        {
            var amount = 0m;
            var refAmount = 0m;
            var currencyAmount = 0m;

            if (accountingDetailsByAccountingId.TryGetValue(accountInitialBalance.AccountingID, out List<IAccountingDetail> accountingDetails))
            {
                foreach (var accountingDetail in accountingDetails)
                {
                    amount += accountingDetail.Amount;
                    refAmount += accountingDetail.RefAmount;
                    currencyAmount += accountingDetail.AccountingCurrencyDetail?.CurrencyAmount ?? 0m;
                }
            }

            return $"{accountInitialBalance.DocumentID}|{accountInitialBalance.CompanyID}|{accountInitialBalance.AccountID}|{amount:F6}|{refAmount:F6}|{currencyAmount:F6}";
        }

        /// <summary>
        /// Resolves a new payment detail from the container and copies the six id and amount
        /// fields. It is not added to the data context here. The caller then overwrites the side
        /// ids that were re-mapped and decides whether to add it.
        /// </summary>
        private IAccountingPaymentDetail CloneAccountingPaymentDetail(IAccountingPaymentDetail accountingPaymentDetail)
        {
            var newAccountingPaymentDetail = _container.Resolve<IAccountingPaymentDetail>();

            newAccountingPaymentDetail.PaymentAccountingID = accountingPaymentDetail.PaymentAccountingID;
            newAccountingPaymentDetail.RefAccountingID = accountingPaymentDetail.RefAccountingID;
            newAccountingPaymentDetail.DocumentID = accountingPaymentDetail.DocumentID;
            newAccountingPaymentDetail.AccountID = accountingPaymentDetail.AccountID;
            newAccountingPaymentDetail.Amount = accountingPaymentDetail.Amount;
            newAccountingPaymentDetail.CurrencyAmount = accountingPaymentDetail.CurrencyAmount;

            return newAccountingPaymentDetail;
        }

        #endregion
    }
}
