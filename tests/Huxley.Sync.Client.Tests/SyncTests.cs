using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Huxley.Sync.Client.Providers;
using Huxley.Sync.Provision;
using VALNEVIK.Huxley.Collaboration.Interfaces;
using Xunit;

namespace Huxley.Sync.Client.Tests
{
    [Collection("Cloud")]
    public class SyncTests
    {
        private readonly CloudFixture _cloud;

        public SyncTests(CloudFixture cloud)
        {
            _cloud = cloud;
        }

        [Fact]
        public void SyncUpReachesOnlineFile()
        {
            var details = _cloud.NewProvisionedFile();
            TestFiles.Execute(details.LocalFilePath, "INSERT INTO Customer (Name) VALUES ('Up Customer')");
            // The constraint is dropped before the sync, and the last assertion expects it back
            // afterwards, so the sync has to re-create the local file's referential constraints.
            TestFiles.Execute(details.LocalFilePath, "ALTER TABLE [InvoiceLine] DROP CONSTRAINT [FK_InvoiceLine_Invoice]");
            var service = _cloud.NewFileSyncService();
            var work = 0;
            service.SyncProgress += (sender, args) => Interlocked.Increment(ref work);

            var reports = CloudFixture.Sync(service, details, SyncDirection.Up).Select(r => r.JobStatus).ToList();

            Assert.Equal(1, TestFiles.Scalar(_cloud.Server.GetOnlineFilePath(details.CompanyFileId), "SELECT COUNT(*) FROM Customer WHERE Name = 'Up Customer'"));
            // Distinct keeps the statuses in the order they were first reported, so the job has to
            // identify its changes, upload them and apply them, in that order.
            Assert.Equal(new[] { SyncStatus.IdentifyingChanges, SyncStatus.UploadingChangesToCloud, SyncStatus.ApplyingChanges }, reports.Distinct().Take(3).ToArray());
            Assert.Equal(SyncStatus.Finished, reports.Last());
            Assert.True(work > 0);
            Assert.False(service.InProcess);
            Assert.Equal(1, TestFiles.Scalar(details.LocalFilePath, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS WHERE CONSTRAINT_NAME = 'FK_InvoiceLine_Invoice'"));
        }

        [Fact]
        public void SyncDownBringsOtherCopysRowsAndRestoresSeedsAndConstraints()
        {
            var details = _cloud.NewProvisionedFile();
            // A second local copy of the same online file, with its own path, stands in for
            // another machine syncing the same company file.
            var otherCopy = new SyncDetails(details.CompanyFileId, details.DataFileGuid, details.LocalFilePath + ".other.galtarex");
            File.Copy(details.LocalFilePath, otherCopy.LocalFilePath);
            TestFiles.Execute(otherCopy.LocalFilePath, "INSERT INTO Customer (Name) VALUES ('Other Customer')");
            // The sample has two customers, so the new customer gets id 3, and the invoice points
            // at it.
            TestFiles.Execute(otherCopy.LocalFilePath, "INSERT INTO Invoice (CustomerID, InvoiceNumber, Amount) VALUES (3, 'INV-3', 30)");
            Assert.Equal(SyncStatus.Finished, CloudFixture.Sync(_cloud.NewFileSyncService(), otherCopy, SyncDirection.Up).Last().JobStatus);

            Assert.Equal(SyncStatus.Finished, CloudFixture.Sync(_cloud.NewFileSyncService(), details, SyncDirection.Down).Last().JobStatus);

            Assert.Equal("Other Customer", TestFiles.Scalar(details.LocalFilePath, "SELECT Name FROM Customer WHERE CustomerID = 3"));
            Assert.Equal("INV-3", TestFiles.Scalar(details.LocalFilePath, "SELECT InvoiceNumber FROM Invoice WHERE InvoiceID = 3"));
            TestFiles.Execute(details.LocalFilePath, "INSERT INTO Customer (Name) VALUES ('Next Customer')");
            // An id of 4 shows that the identity seed was moved past the downloaded id 3, rather
            // than left where it was before the sync.
            Assert.Equal(4, TestFiles.Scalar(details.LocalFilePath, "SELECT CustomerID FROM Customer WHERE Name = 'Next Customer'"));
            Assert.Equal(2, TestFiles.Scalar(details.LocalFilePath, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS"));
        }

        [Fact]
        public void TryCancelEndsSyncAsCancelled()
        {
            var details = _cloud.NewProvisionedFile();
            var service = _cloud.NewFileSyncService();
            // TryCancel is called as soon as the first report arrives, while the job is still
            // running.
            var reports = CloudFixture.Sync(service, details, SyncDirection.Up, cancelled => cancelled.TryCancel());

            Assert.Equal(SyncStatus.Cancelled, reports.Last().JobStatus);
            // Syncing again with the same service after the cancel still finishes normally.
            Assert.Equal(SyncStatus.Finished, CloudFixture.Sync(service, details, SyncDirection.Up).Last().JobStatus);
        }

        [Fact]
        public async Task CancelSyncReturnsWhenSyncStopped()
        {
            var details = _cloud.NewProvisionedFile();
            // The extra rows make the job large enough to send several batch files, so there is
            // still work left when the first batch is held.
            AddLargeCustomers(details.LocalFilePath);
            var service = _cloud.NewFileSyncService();
            var scheduler = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;
            var reports = new ConcurrentQueue<SyncStatus>();
            var firstBatchSent = new ManualResetEventSlim();
            service.CloudSyncProviderProgress += (sender, args) => reports.Enqueue(args.JobStatus);
            // Holds the sync after its first batch file, before the online file is changed, until it is cancelled (or a minute has passed).
            service.SyncProgress += (sender, args) =>
            {
                if (!firstBatchSent.IsSet)
                {
                    firstBatchSent.Set();
                    SpinWait.SpinUntil(() => !service.InProcess, TimeSpan.FromMinutes(1));
                }
            };
            var task = service.BeginSync(details, SyncDirection.Up, scheduler);
            Assert.True(firstBatchSent.Wait(TimeSpan.FromMinutes(1)));

            service.CancelSync();

            // Checked right after CancelSync returns: the task must already have completed, not
            // just have been asked to stop.
            Assert.True(task.IsCompleted);
            Assert.False(service.InProcess);
            // The exclusive scheduler runs one task at a time, so waiting for this empty task
            // gives any work queued ahead of it the chance to run, and its reports to be queued,
            // before they are checked.
            await Task.Factory.StartNew(() => { }, CancellationToken.None, TaskCreationOptions.None, scheduler);
            Assert.DoesNotContain(SyncStatus.Finished, reports);
            // Two is the sample file's own customer count, so none of the 100 new rows reached the
            // online file.
            Assert.Equal(2, TestFiles.Scalar(_cloud.Server.GetOnlineFilePath(details.CompanyFileId), "SELECT COUNT(*) FROM Customer"));
        }

        [Fact]
        public void UnknownOnlineFileIsReportedAsFault()
        {
            Guid dataFileGuid;
            var path = TestFiles.NewCompanyFile(out dataFileGuid);
            // The file is provisioned only locally, and a random online id that the server has
            // never seen is used below.
            new GaltarexSyncProvisionService(path).Provision();

            var report = CloudFixture.Sync(_cloud.NewFileSyncService(), new SyncDetails(Guid.NewGuid(), dataFileGuid, path), SyncDirection.Up).Last();

            Assert.Equal(SyncStatus.Failed, report.JobStatus);
            // The fault's detail type names the cause: the online company file was not found.
            Assert.IsType<SyncOnlineCompanyFileNotFoundFault>(Assert.IsType<FaultException<ValnevikSyncFault>>(report.Exception).Detail);
        }

        [Fact]
        public void PollingPastThresholdIsReportedAsFault()
        {
            var details = _cloud.NewProvisionedFile();
            // A threshold of one tick means the first poll is already too late.
            var impatientService = new FileSyncService(new Huxley.Cloud.Stubs.CloudSyncService(_cloud.Server) { PollingTimeoutThreshold = TimeSpan.FromTicks(1) }, _cloud.FileService);

            var report = CloudFixture.Sync(impatientService, details, SyncDirection.Up).Last();

            Assert.IsType<SyncClientPollingThresholdExceededFault>(Assert.IsType<FaultException<ValnevikSyncFault>>(report.Exception).Detail);
        }

        [Fact]
        public void OtherDataFileGuidFailsJob()
        {
            var details = _cloud.NewProvisionedFile();

            // The right online file, but with a random data file guid in place of the one the file
            // was uploaded with.
            var report = CloudFixture.Sync(_cloud.NewFileSyncService(), new SyncDetails(details.CompanyFileId, Guid.NewGuid(), details.LocalFilePath), SyncDirection.Up).Last();

            Assert.Equal(SyncErrorCode.DataFileGuidMismatch, Assert.IsType<ValnevikSyncException>(report.Exception).ErrorCode);
        }

        [Fact]
        public void LocalFileThatCannotBeOpenedIsReported()
        {
            // Neither the local file nor the online id exist, and the final report is only
            // expected to flag the missing local file.
            var report = CloudFixture.Sync(_cloud.NewFileSyncService(), new SyncDetails(Guid.NewGuid(), Guid.NewGuid(), Path.Combine(Path.GetTempPath(), "missing.galtarex")), SyncDirection.Down).Last();

            Assert.True(report.LocalFileMissing);
        }

        [Fact]
        public void LargeChangesGoAsSeveralBatchFilesBothWays()
        {
            var details = _cloud.NewProvisionedFile();
            var otherCopy = new SyncDetails(details.CompanyFileId, details.DataFileGuid, details.LocalFilePath + ".other.galtarex");
            File.Copy(details.LocalFilePath, otherCopy.LocalFilePath);
            AddLargeCustomers(details.LocalFilePath);
            var batchDirectory = Path.Combine(Path.GetTempPath(), "sync");
            // The batch folder is shared and may already hold files from earlier tests, so the
            // count is taken before the sync and only the difference is checked.
            var batchFiles = Directory.Exists(batchDirectory) ? Directory.GetFiles(batchDirectory).Length : 0;

            Assert.Equal(SyncStatus.Finished, CloudFixture.Sync(_cloud.NewFileSyncService(), details, SyncDirection.Up).Last().JobStatus);
            // At least 4 new batch files are expected for the 100 rows of 300 characters each.
            Assert.True(Directory.GetFiles(batchDirectory).Length - batchFiles >= 4);
            Assert.Equal(SyncStatus.Finished, CloudFixture.Sync(_cloud.NewFileSyncService(), otherCopy, SyncDirection.Down).Last().JobStatus);

            // 102 is the 2 sample customers plus the 100 that were added, both on the server and
            // in the other copy after it syncs down.
            Assert.Equal(102, TestFiles.Scalar(_cloud.Server.GetOnlineFilePath(details.CompanyFileId), "SELECT COUNT(*) FROM Customer"));
            Assert.Equal(102, TestFiles.Scalar(otherCopy.LocalFilePath, "SELECT COUNT(*) FROM Customer"));
        }

        // Enough changes for several batch files.
        private static void AddLargeCustomers(string path)
        {
            // 100 separate inserts, each with a 300-character name, are what make the changes too
            // large for a single batch file in the tests that use this.
            for (var i = 0; i < 100; i++)
            {
                TestFiles.Execute(path, "INSERT INTO Customer (Name) VALUES ('" + new string('x', 300) + "')");
            }
        }
    }
}
