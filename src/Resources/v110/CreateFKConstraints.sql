ALTER TABLE [Invoice] ADD CONSTRAINT [FK_Invoice_Customer] FOREIGN KEY ([CustomerID]) REFERENCES [Customer] ([CustomerID]);
ALTER TABLE [InvoiceLine] ADD CONSTRAINT [FK_InvoiceLine_Invoice] FOREIGN KEY ([InvoiceID]) REFERENCES [Invoice] ([InvoiceID]);
