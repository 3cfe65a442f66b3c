ALTER TABLE [InvoiceLine] DROP CONSTRAINT [FK_InvoiceLine_Invoice];
ALTER TABLE [Invoice] DROP CONSTRAINT [FK_Invoice_Customer];
