/*
 * Maps the accounting tables to LINQ to SQL entity classes that implement the core model
 * interfaces. Each table has a database-generated integer key. Related rows are reached through
 * EntityRef or EntitySet fields named by the Association Storage strings; these load lazily unless
 * the context's load options bring them with the parent. Explicit interface members expose the
 * entity-typed properties under the interface types. Several tables carry an IsEuro column that
 * the database services filter on.
 */
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using Telbebex.Accounting.Core.Common.Constants;
using Telbebex.Accounting.Core.Interfaces.Model;

namespace Telbebex.Accounting.Modules.DatabaseServices.Model.LINQ
{
    [Table(Name = "FinancialYears")]
    public class FinancialYear : IFinancialYear
    {
        /// <summary>
        /// The database assigns the key on insert and SubmitChanges reads it back, so new objects
        /// keep 0 until then.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int FinancialYearID { get; set; }

        [Column]
        public int Year { get; set; }
    }

    [Table(Name = "Products")]
    public class Product : IProduct
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int ProductID { get; set; }
    }

    [Table(Name = "AccountCategories")]
    public class AccountCategory : IAccountCategory
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int AccountCategoryID { get; set; }

        /// <summary>
        /// Stored as the enum's integer, so 0 is Ordinary and 1 is CurrencyDifferenceCollecting.
        /// </summary>
        [Column]
        public AccountCategoryType TypeIdentifier { get; set; }
    }

    [Table(Name = "Accounts")]
    public class Account : IAccount
    {
        /// <summary>
        /// LINQ to SQL finds these fields by the Storage names in the Association attributes, so a
        /// renamed field must keep its name in step.
        /// </summary>
        private EntityRef<Product> product;
        private EntityRef<AccountCategory> accountCategory;
        private EntityRef<Account> mappedAccount;
        /// <summary>
        /// Created with the object, so the set exists before LINQ to SQL or callers touch it.
        /// </summary>
        private EntitySet<AccountInitialBalance> accountInitialBalances = new EntitySet<AccountInitialBalance>();

        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int AccountID { get; set; }

        [Column]
        public string Number { get; set; }

        /// <summary>
        /// Marks which of the two account sets this row belongs to; every account query in the
        /// database services filters on it.
        /// </summary>
        [Column]
        public bool IsEuro { get; set; }

        /// <summary>
        /// Nullable, so an account may lack a product, a category or a mapped account.
        /// </summary>
        [Column]
        public int? ProductID { get; set; }

        [Column]
        public int? AccountCategoryID { get; set; }

        [Column]
        public int? MappedAccountID { get; set; }

        /// <summary>
        /// Only ThisKey is given, so ProductID on this row is matched against the product's primary
        /// key.
        /// </summary>
        [Association(Storage = "product", ThisKey = "ProductID")]
        public Product Product { get => product.Entity; set => product.Entity = value; }

        [Association(Storage = "accountCategory", ThisKey = "AccountCategoryID")]
        public AccountCategory AccountCategory { get => accountCategory.Entity; set => accountCategory.Entity = value; }

        [Association(Storage = "mappedAccount", ThisKey = "MappedAccountID")]
        public Account MappedAccount
        {
            get => mappedAccount.Entity;
            // Also writes MappedAccountID so the key column follows the assigned account, and null
            // clears it. An account not yet submitted still has AccountID 0, which would be copied
            // as the key.
            set
            {
                mappedAccount.Entity = value;
                MappedAccountID = value?.AccountID;
            }
        }

        /// <summary>
        /// OtherKey means each balance's AccountID points back to this account's key.
        /// </summary>
        [Association(Storage = "accountInitialBalances", OtherKey = "AccountID")]
        public EntitySet<AccountInitialBalance> AccountInitialBalances => accountInitialBalances;

        IProduct IAccount.Product => Product;

        IAccountCategory IAccount.AccountCategory => AccountCategory;

        /// <summary>
        /// The cast allows only Account entities or null through the interface; any other IAccount
        /// throws.
        /// </summary>
        IAccount IAccount.MappedAccount { get => MappedAccount; set => MappedAccount = (Account)value; }

        /// <summary>
        /// Returns the EntitySet itself, so enumerating it can load the balances from the database.
        /// </summary>
        IEnumerable<IAccountInitialBalance> IAccount.AccountInitialBalances => AccountInitialBalances;
    }

    [Table(Name = "Accountings")]
    public class Accounting : IAccounting
    {
        private EntityRef<FinancialYear> financialYear;

        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int AccountingID { get; set; }

        [Column]
        public int FinancialYearID { get; set; }

        [Column]
        public int? DocumentID { get; set; }

        [Column]
        public int? CompanyID { get; set; }

        /// <summary>
        /// HasAccountingsForYear ignores rows where this is true, and the cleanup SQL deletes only
        /// rows where it is true.
        /// </summary>
        [Column]
        public bool IsInitialBalance { get; set; }

        [Association(Storage = "financialYear", ThisKey = "FinancialYearID")]
        public FinancialYear FinancialYear { get => financialYear.Entity; set => financialYear.Entity = value; }

        IFinancialYear IAccounting.FinancialYear => FinancialYear;
    }

    [Table(Name = "AccountingDetails")]
    public class AccountingDetail : IAccountingDetail
    {
        private EntityRef<Accounting> accounting;
        private EntityRef<Account> account;
        private EntityRef<AccountingCurrencyDetail> accountingCurrencyDetail;

        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int AccountingDetailID { get; set; }

        [Column]
        public int AccountingID { get; set; }

        [Column]
        public int AccountID { get; set; }

        [Column]
        public decimal Amount { get; set; }

        [Column]
        public decimal RefAmount { get; set; }

        /// <summary>
        /// IsForeignKey puts the key on this side, so assigning Accounting before submit lets
        /// AccountingID be filled from the generated key, as AddInitialBalance relies on.
        /// </summary>
        [Association(Storage = "accounting", ThisKey = "AccountingID", IsForeignKey = true)]
        public Accounting Accounting { get => accounting.Entity; set => accounting.Entity = value; }

        [Association(Storage = "account", ThisKey = "AccountID")]
        public Account Account { get => account.Entity; set => account.Entity = value; }

        /// <summary>
        /// Both keys are AccountingDetailID and the association is unique, so a detail has at most
        /// one currency row; the property is null when there is none.
        /// </summary>
        [Association(Storage = "accountingCurrencyDetail", ThisKey = "AccountingDetailID", OtherKey = "AccountingDetailID", IsUnique = true)]
        public AccountingCurrencyDetail AccountingCurrencyDetail { get => accountingCurrencyDetail.Entity; set => accountingCurrencyDetail.Entity = value; }

        IAccountingCurrencyDetail IAccountingDetail.AccountingCurrencyDetail => AccountingCurrencyDetail;
    }

    [Table(Name = "AccountingCurrencyDetails")]
    public class AccountingCurrencyDetail : IAccountingCurrencyDetail
    {
        private EntityRef<AccountingDetail> accountingDetail;

        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int AccountingCurrencyDetailID { get; set; }

        [Column]
        public int AccountingDetailID { get; set; }

        [Column]
        public decimal CurrencyAmount { get; set; }

        /// <summary>
        /// Marked as the foreign-key side, so AccountingDetailID takes the detail's generated key
        /// when both are submitted together.
        /// </summary>
        [Association(Storage = "accountingDetail", ThisKey = "AccountingDetailID", IsForeignKey = true)]
        public AccountingDetail AccountingDetail { get => accountingDetail.Entity; set => accountingDetail.Entity = value; }
    }

    [Table(Name = "AccountInitialBalances")]
    public class AccountInitialBalance : IAccountInitialBalance
    {
        private EntityRef<Account> account;
        private EntityRef<Accounting> accounting;

        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int AccountInitialBalanceID { get; set; }

        /// <summary>
        /// Repeats the year that is also stored on the linked accounting; the queries and the
        /// DELETE statements filter on this column.
        /// </summary>
        [Column]
        public int FinancialYearID { get; set; }

        [Column]
        public int AccountID { get; set; }

        /// <summary>
        /// The cleanup SQL treats initial-balance accountings that no row references through this
        /// column as orphans and deletes them.
        /// </summary>
        [Column]
        public int AccountingID { get; set; }

        [Column]
        public int? DocumentID { get; set; }

        [Column]
        public int? CompanyID { get; set; }

        [Association(Storage = "account", ThisKey = "AccountID")]
        public Account Account { get => account.Entity; set => account.Entity = value; }

        [Association(Storage = "accounting", ThisKey = "AccountingID", IsForeignKey = true)]
        public Accounting Accounting { get => accounting.Entity; set => accounting.Entity = value; }

        IAccount IAccountInitialBalance.Account => Account;

        IAccounting IAccountInitialBalance.Accounting => Accounting;
    }

    [Table(Name = "AccountingPaymentDetails")]
    public class AccountingPaymentDetail : IAccountingPaymentDetail
    {
        private EntityRef<Accounting> paymentAccounting;
        private EntityRef<Accounting> refAccounting;
        private EntityRef<Account> account;

        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int AccountingPaymentDetailID { get; set; }

        /// <summary>
        /// PaymentAccountingID and RefAccountingID are both required, and either one places the row
        /// in a year for GetAccountingPaymentDetails.
        /// </summary>
        [Column]
        public int PaymentAccountingID { get; set; }

        [Column]
        public int RefAccountingID { get; set; }

        [Column]
        public int? DocumentID { get; set; }

        [Column]
        public int AccountID { get; set; }

        [Column]
        public decimal Amount { get; set; }

        [Column]
        public decimal CurrencyAmount { get; set; }

        /// <summary>
        /// The two associations to Accountings use separate storage fields and key columns, so the
        /// paying side and the referenced side load independently.
        /// </summary>
        [Association(Storage = "paymentAccounting", ThisKey = "PaymentAccountingID")]
        public Accounting PaymentAccounting { get => paymentAccounting.Entity; set => paymentAccounting.Entity = value; }

        [Association(Storage = "refAccounting", ThisKey = "RefAccountingID")]
        public Accounting RefAccounting { get => refAccounting.Entity; set => refAccounting.Entity = value; }

        [Association(Storage = "account", ThisKey = "AccountID")]
        public Account Account { get => account.Entity; set => account.Entity = value; }

        IAccounting IAccountingPaymentDetail.PaymentAccounting => PaymentAccounting;

        IAccounting IAccountingPaymentDetail.RefAccounting => RefAccounting;

        IAccount IAccountingPaymentDetail.Account => Account;
    }

    [Table(Name = "Companies")]
    public class Company : ICompany
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int CompanyID { get; set; }
    }

    [Table(Name = "CompanyAccounts")]
    public class CompanyAccount : ICompanyAccount
    {
        /// <summary>
        /// Links a company to an account by IDs only; with no associations, any join has to be
        /// written on CompanyID and AccountID.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int CompanyAccountID { get; set; }

        [Column]
        public int CompanyID { get; set; }

        [Column]
        public int AccountID { get; set; }
    }

    [Table(Name = "FixedAssets")]
    public class FixedAsset
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int FixedAssetID { get; set; }

        [Column]
        public decimal Value { get; set; }

        [Column]
        public decimal Depreciation { get; set; }

        [Column]
        public bool IsEuro { get; set; }
    }

    [Table(Name = "AccountingTemplates")]
    public class AccountingTemplate
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int AccountingTemplateID { get; set; }

        [Column]
        public int DebitAccountID { get; set; }

        [Column]
        public int CreditAccountID { get; set; }

        /// <summary>
        /// Nullable, so a template without a bank account stores NULL; IsBank is a separate column.
        /// </summary>
        [Column]
        public int? BankAccountID { get; set; }

        [Column]
        public bool IsBank { get; set; }
    }

    [Table(Name = "AccountingReschedules")]
    public class AccountingReschedule
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int AccountingRescheduleID { get; set; }

        [Column]
        public int AccountID { get; set; }

        [Column]
        public decimal Amount { get; set; }

        [Column]
        public bool IsEuro { get; set; }
    }
}
