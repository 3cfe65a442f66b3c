/*
 * Tests GaltarexSyncProviderHelper directly against a sample company file. The constructor opens a
 * connection and begins a transaction, and every helper call and test command runs inside that
 * transaction. Each test gets a fresh file, connection and transaction, because xUnit creates a
 * new instance of the class per test. Dispose disposes of the transaction without committing it
 * and only then disposes of the connection, which owns it.
 */
using System;
using System.Data.SqlServerCe;
using Huxley.Sync.Client.Providers;
using VALNEVIK.Huxley.Utilities.SQL;
using Xunit;

namespace Huxley.Sync.Client.Tests
{
    public class GaltarexSyncProviderHelperTests : IDisposable
    {
        private readonly SqlCeConnection _connection;
        private readonly SqlCeTransaction _transaction;

        public GaltarexSyncProviderHelperTests()
        {
            _connection = SqlCeFileWrapper.GetSqlCeConnection(TestFiles.NewCompanyFile());
            _connection.Open();
            _transaction = _connection.BeginTransaction();
        }

        public void Dispose()
        {
            _transaction.Dispose();
            _connection.Dispose();
        }

        [Fact]
        public void ReadsKeysSeedsAndMaxId()
        {
            Assert.Equal("InvoiceID", GaltarexSyncProviderHelper.GetPrimaryKeyName("Invoice", _connection, _transaction));
            Assert.True(GaltarexSyncProviderHelper.NeedReseed("Invoice", _connection, _transaction));
            // The sample file holds InvoiceLine rows up to id 3, which is also the row count that
            // SyncFileOperationsTests restores.
            Assert.Equal(3, GaltarexSyncProviderHelper.GetMaxId("InvoiceLine", _connection, _transaction, "InvoiceLineID"));
            Assert.Equal("CustomerID", GaltarexSyncProviderHelper.GetPrimaryKeysForTables(_connection, _transaction).GetPrimaryKeyName("Customer"));
            // A table with no entry gives null rather than throwing.
            Assert.Null(GaltarexSyncProviderHelper.GetPrimaryKeysForTables(_connection, _transaction).GetPrimaryKeyName("Unknown"));
            Assert.True(GaltarexSyncProviderHelper.GetTablesWithSeed(_connection, _transaction).ContainsTable("CompanyInfo"));
            Assert.False(GaltarexSyncProviderHelper.GetTablesWithSeed(_connection, _transaction).ContainsTable("Unknown"));
        }

        [Fact]
        public void MaxIdOfEmptyTableIsZero()
        {
            new SqlCeCommand("DELETE FROM InvoiceLine", _connection) { Transaction = _transaction }.ExecuteNonQuery();

            // When there are no rows the maximum is 0, not null and not an exception.
            Assert.Equal(0, GaltarexSyncProviderHelper.GetMaxId("InvoiceLine", _connection, _transaction, "InvoiceLineID"));
        }

        [Fact]
        public void ReseededTableTakesNewId()
        {
            // The new seed is the next id handed out: after reseeding to 100, the single insert
            // below gets id 100, so the maximum becomes exactly 100.
            GaltarexSyncProviderHelper.ReseedIdentityForTable("Customer", _connection, _transaction, "CustomerID", 100);
            new SqlCeCommand("INSERT INTO Customer (Name) VALUES ('New')", _connection) { Transaction = _transaction }.ExecuteNonQuery();

            Assert.Equal(100, GaltarexSyncProviderHelper.GetMaxId("Customer", _connection, _transaction, "CustomerID"));
        }

    }
}
