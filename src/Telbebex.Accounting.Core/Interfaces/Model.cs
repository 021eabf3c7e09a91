/*
 * Declares the read-only views of accounting records that the core services work with, implemented
 * by the LINQ entity classes. An account links to a product, a category, an optional mapped
 * account and its initial balances. An initial balance ties an account to the accounting that
 * carries its amounts, and that accounting's details may hold a currency part. Payment details
 * pair a paying accounting with a referenced one. Only MappedAccount and the payment detail fields
 * can be set.
 */
using System.Collections.Generic;
using Telbebex.Accounting.Core.Common.Constants;

namespace Telbebex.Accounting.Core.Interfaces.Model
{
    public interface IFinancialYear
    {
        int FinancialYearID { get; }
    }

    public interface IProduct
    {
        int ProductID { get; }
    }

    public interface IAccountCategory
    {
        AccountCategoryType TypeIdentifier { get; }
    }

    public interface IAccount
    {
        int AccountID { get; }

        string Number { get; }

        IProduct Product { get; }

        IAccountCategory AccountCategory { get; }

        /// <summary>
        /// The entity implementation casts the assigned value to its own Account type and also
        /// writes MappedAccountID, so only that type or null can be assigned.
        /// </summary>
        IAccount MappedAccount { get; set; }

        IEnumerable<IAccountInitialBalance> AccountInitialBalances { get; }
    }

    public interface IAccounting
    {
        bool IsInitialBalance { get; }

        IFinancialYear FinancialYear { get; }
    }

    public interface IAccountingCurrencyDetail
    {
        decimal CurrencyAmount { get; }
    }

    public interface IAccountingDetail
    {
        decimal Amount { get; }

        decimal RefAmount { get; }

        /// <summary>
        /// Null when the detail has no currency part; AddInitialBalance creates one only when a
        /// currency amount is given.
        /// </summary>
        IAccountingCurrencyDetail AccountingCurrencyDetail { get; }
    }

    public interface IAccountInitialBalance
    {
        int AccountID { get; }

        int AccountingID { get; }

        /// <summary>
        /// Nullable because the matching database columns allow NULL.
        /// </summary>
        int? DocumentID { get; }

        int? CompanyID { get; }

        IAccount Account { get; }

        IAccounting Accounting { get; }
    }

    public interface IAccountingPaymentDetail
    {
        int PaymentAccountingID { get; set; }

        int RefAccountingID { get; set; }

        int? DocumentID { get; set; }

        int AccountID { get; set; }

        decimal Amount { get; set; }

        decimal CurrencyAmount { get; set; }

        IAccounting PaymentAccounting { get; }

        IAccounting RefAccounting { get; }

        IAccount Account { get; }
    }

    public interface ICompany
    {
        int CompanyID { get; }
    }

    public interface ICompanyAccount
    {
        int CompanyID { get; }

        int AccountID { get; }
    }
}
