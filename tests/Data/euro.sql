INSERT INTO FinancialYears (Year) VALUES (2025), (2026);
INSERT INTO Products (Name) VALUES ('P1'), ('P2');
INSERT INTO AccountCategories (TypeIdentifier) VALUES (0), (1);
INSERT INTO Accounts (Number, IsEuro, ProductID, AccountCategoryID) VALUES ('501', 0, 1, 1), ('411', 0, 1, 1), ('101', 0, 1, 1), ('401', 0, 1, 1), ('123', 0, 1, 2), ('501', 0, 2, 1),
  ('501', 1, 1, 1), ('411', 1, 1, 1), ('101', 1, 1, 1), ('4011', 1, 1, 1), ('124', 1, 1, 2), ('501', 1, 2, 1);
INSERT INTO Companies (Name) VALUES ('A'), ('B');
INSERT INTO CompanyAccounts (CompanyID, AccountID) VALUES (1, 2), (2, 4);
INSERT INTO Accountings (FinancialYearID, DocumentID, CompanyID, IsInitialBalance) VALUES (1, NULL, NULL, 1), (1, 1, 1, 0), (1, 2, 1, 0), (1, 3, 2, 0), (1, 1, 1, 0), (1, 4, NULL, 0), (2, 10, 1, 0);
INSERT INTO AccountInitialBalances (FinancialYearID, AccountID, AccountingID) VALUES (1, 1, 1), (1, 3, 1);
INSERT INTO AccountingDetails (AccountingID, AccountID, Amount, RefAmount) VALUES (1, 1, 1000, 0), (1, 3, 0, 1000), (2, 2, 120, 0), (2, 3, 0, 120), (3, 1, 100.01, 0), (3, 2, 0, 100.01),
  (4, 6, 33.33, 0), (4, 4, 0, 33.33), (5, 2, 10, 0), (5, 3, 0, 10), (6, 1, 0.01, 0), (6, 2, 0.01, 0), (6, 3, 0, 0.02), (7, 1, 50, 0), (7, 2, 0, 50);
INSERT INTO AccountingCurrencyDetails (AccountingDetailID, CurrencyAmount) VALUES (8, 17.05);
INSERT INTO FixedAssets (Name, Value, Depreciation, IsEuro) VALUES ('PC', 1955.83, 391.17, 0);
INSERT INTO AccountingTemplates (Name, DebitAccountID, CreditAccountID, BankAccountID, IsBank) VALUES ('Bank', 1, 2, 1, 1), ('Other', 2, 3, NULL, 0);
INSERT INTO AccountingReschedules (AccountID, Amount, IsEuro) VALUES (2, 250, 0);
INSERT INTO Users (Name) VALUES ('admin');
