CREATE TABLE Accounts (AccountID INT IDENTITY(1,1) PRIMARY KEY, Number NVARCHAR(20), Name NVARCHAR(100), Balance DECIMAL(18,2));
INSERT INTO Accounts (Number, Name, Balance) VALUES ('501', 'Каса в лева', 1200.50);
INSERT INTO Accounts (Number, Name, Balance) VALUES ('503', 'Разплащателна сметка', 15300.00);
INSERT INTO Accounts (Number, Name, Balance) VALUES ('411', 'Клиенти', 870.25);
