-- Stand-in for a company file that the desktop accounting program creates, in SQL Server Compact's dialect; run by SampleCompanyFile.Create (@DataFileGuid is a new guid).
CREATE TABLE [DbVersionInfo] ([RecordID] INT IDENTITY (1,1) NOT NULL PRIMARY KEY, [SchemaMajorVersion] INT NOT NULL, [SchemaMinorVersion] INT NOT NULL, [ProductVersion] NVARCHAR(20) NULL);
CREATE TABLE [Licence] ([LicenceID] INT IDENTITY (1,1) NOT NULL PRIMARY KEY, [DataFileGuid] UNIQUEIDENTIFIER NULL, [ComplianceRegion] INT NOT NULL, [ProductCode] INT NOT NULL, [SerialNumber] NVARCHAR(50) NULL, [IsEducation] BIT NOT NULL);
CREATE TABLE [CompanyInfo] ([CompanyInfoID] INT IDENTITY (1,1) NOT NULL PRIMARY KEY, [CompanyName] NVARCHAR(100) NOT NULL);
CREATE TABLE [Customer] ([CustomerID] INT IDENTITY (1,1) NOT NULL PRIMARY KEY, [Name] NVARCHAR(100) NOT NULL, [CreatedDate] DATETIME NULL);
CREATE TABLE [Invoice] ([InvoiceID] INT IDENTITY (1,1) NOT NULL PRIMARY KEY, [CustomerID] INT NOT NULL, [InvoiceNumber] NVARCHAR(20) NOT NULL, [Amount] MONEY NOT NULL);
CREATE TABLE [InvoiceLine] ([InvoiceLineID] INT IDENTITY (1,1) NOT NULL PRIMARY KEY, [InvoiceID] INT NOT NULL, [Description] NVARCHAR(200) NOT NULL, [Amount] MONEY NOT NULL);

INSERT INTO [DbVersionInfo] ([SchemaMajorVersion], [SchemaMinorVersion], [ProductVersion]) VALUES (110, 2, '2026.1');
INSERT INTO [Licence] ([DataFileGuid], [ComplianceRegion], [ProductCode], [SerialNumber], [IsEducation]) VALUES (@DataFileGuid, 1, 3, '612345678901', 0);
INSERT INTO [CompanyInfo] ([CompanyName]) VALUES ('Sample Company Pty Ltd');
INSERT INTO [Customer] ([Name], [CreatedDate]) VALUES ('Acme Hardware', '2025-07-01 09:30:00');
INSERT INTO [Customer] ([Name], [CreatedDate]) VALUES ('Blue Gum Cafe', NULL);
INSERT INTO [Invoice] ([CustomerID], [InvoiceNumber], [Amount]) VALUES (1, '00000001', 150.00);
INSERT INTO [Invoice] ([CustomerID], [InvoiceNumber], [Amount]) VALUES (2, '00000002', 80.50);
INSERT INTO [InvoiceLine] ([InvoiceID], [Description], [Amount]) VALUES (1, 'Claw hammer', 50.00);
INSERT INTO [InvoiceLine] ([InvoiceID], [Description], [Amount]) VALUES (1, 'Box of nails', 100.00);
INSERT INTO [InvoiceLine] ([InvoiceID], [Description], [Amount]) VALUES (2, 'Catering', 80.50);

ALTER TABLE [Invoice] ADD CONSTRAINT [FK_Invoice_Customer] FOREIGN KEY ([CustomerID]) REFERENCES [Customer] ([CustomerID]);
ALTER TABLE [InvoiceLine] ADD CONSTRAINT [FK_InvoiceLine_Invoice] FOREIGN KEY ([InvoiceID]) REFERENCES [Invoice] ([InvoiceID]);
