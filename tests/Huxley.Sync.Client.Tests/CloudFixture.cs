using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Huxley.Cloud.Stubs;
using Huxley.Sync.Client.Providers;
using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;
using Xunit;

namespace Huxley.Sync.Client.Tests
{
    /// <summary>
    /// The cloud services' stand-in, shared by the tests that talk to it, and the calls they make through the library.
    /// </summary>
    public sealed class CloudFixture : IDisposable
    {
        /// <summary>
        /// Passed to both services in the constructor and disposed of in Dispose, so it must
        /// outlive every service the fixture hands out.
        /// </summary>
        public readonly CloudServer Server = new CloudServer();
        public readonly CloudSyncService SyncService;
        public readonly CloudFileClientService FileService;

        public CloudFixture()
        {
            SyncService = new CloudSyncService(Server);
            FileService = new CloudFileClientService(Server);
        }

        public FileSyncService NewFileSyncService()
        {
            return new FileSyncService(SyncService, FileService);
        }

        public static NewCloudCompanyFileSettings Settings(Guid dataFileGuid)
        {
            return new NewCloudCompanyFileSettings { SerialNumber = "612345678901", CompanyName = "Sample Company Pty Ltd", ProductCode = 3, DataFileGuid = dataFileGuid };
        }

        /// <summary>
        /// A sample company file, uploaded and provisioned for sync.
        /// </summary>
        public SyncDetails NewProvisionedFile()
        {
            Guid dataFileGuid;
            var path = TestFiles.NewCompanyFile(out dataFileGuid);
            // The upload returns the online company file id, and the provisioning and the returned
            // details are keyed by that id, so the upload has to come first.
            var companyFileId = NewFileSyncService().UploadFileToBlobStorage(Settings(dataFileGuid), path);
            new ProvisionCoordinator(SyncService).ProvisionForSync(path, companyFileId);
            return new SyncDetails(companyFileId, dataFileGuid, path);
        }

        /// <summary>
        /// Runs a sync and returns its progress reports up to the final one.
        /// </summary>
        public static CloudSyncProviderProgressEventArgs[] Sync(FileSyncService service, SyncDetails details, SyncDirection direction, Action<FileSyncService> onFirstReport = null)
        {
            // Reports are raised by the sync while the test thread waits for them, so they go
            // through a blocking queue, and the handler is attached before BeginSync so that no
            // early report is missed.
            var reports = new BlockingCollection<CloudSyncProviderProgressEventArgs>();
            service.CloudSyncProviderProgress += (sender, args) => reports.Add(args);
            var task = service.BeginSync(details, direction, new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler);
            var received = new System.Collections.Generic.List<CloudSyncProviderProgressEventArgs>();
            CloudSyncProviderProgressEventArgs report;
            // If no report arrives within two minutes, TryTake returns false and the method
            // returns whatever it has collected so far instead of hanging.
            while (reports.TryTake(out report, TimeSpan.FromMinutes(2)))
            {
                received.Add(report);
                // Runs only once, straight after the first report, on the test thread, for example
                // to cancel the job while it is still running.
                if (received.Count == 1 && onFirstReport != null)
                {
                    onFirstReport(service);
                }
                // Finished, Failed and Cancelled are the only statuses that end the loop, so the
                // returned array ends with one of them unless the two-minute wait ran out.
                if (report.JobStatus == SyncStatus.Finished || report.JobStatus == SyncStatus.Failed || report.JobStatus == SyncStatus.Cancelled)
                {
                    break;
                }
            }
            // Checks that the job's task itself also ends within two minutes of the final report,
            // not just that the report was raised.
            Assert.True(task.Wait(TimeSpan.FromMinutes(2)));
            return received.ToArray();
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another and shares this single fixture
    /// among them, so tests may leave files on the server but never run at the same time against
    /// it.
    /// </summary>
    [CollectionDefinition("Cloud")]
    public class CloudCollection : ICollectionFixture<CloudFixture>
    {
    }
}
