/*
 * Runs one full sync of a company file against an in-process cloud server. It reads the file's
 * metadata into upload settings and uploads the file to get an online company file id. It then
 * provisions both sides and syncs up, then down. Each direction uses a new sync service whose
 * progress events print to the console. The provider-progress handler records the latest job
 * status and sets a wait handle on a final status. The exit code depends only on the status left
 * by the last sync, the download.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Huxley.Cloud.Stubs;
using Huxley.Sync.Client.FileMetadata;
using Huxley.Sync.Client.Providers;
using Huxley.Sync.Samples;
using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;

namespace Huxley.Sync.Client.Example
{
    /// <summary>
    /// Uploads a company file, provisions it and syncs it up and down, printing each progress report.
    /// Usage: Huxley.Sync.Client.Example.exe [company file path]; without a path it makes a sample company file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument, a new file with a random name in the temp folder is used, so each
            // run works on its own sample.
            var path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".galtarex");
            if (args.Length == 0)
            {
                SampleCompanyFile.Create(path);
                Console.WriteLine("Made sample company file {0}", path);
            }

            using (var server = new CloudServer())
            {
                var cloudSyncService = new CloudSyncService(server);
                var cloudFileClientService = new CloudFileClientService(server);

                // int.Parse throws if ProductCode isn't a whole number, and Guid.Parse throws on a
                // malformed data file guid, both before anything is uploaded.
                var metadata = new FileMetadataService().GetFileMetaData(path);
                var settings = new NewCloudCompanyFileSettings
                {
                    SerialNumber = metadata["SerialNumber"],
                    CompanyName = metadata["CompanyName"],
                    ProductCode = int.Parse(metadata["ProductCode"]),
                    DataFileGuid = Guid.Parse(CompanyFileOperations.GetDataFileGuid(path))
                };
                // The returned id names the online copy and is passed to provisioning and to each
                // sync below.
                var companyFileId = new FileSyncService(cloudSyncService, cloudFileClientService).UploadFileToBlobStorage(settings, path);
                Console.WriteLine("Uploaded {0} as online company file {1}", path, companyFileId);

                new ProvisionCoordinator(cloudSyncService).ProvisionForSync(path, companyFileId);
                Console.WriteLine("Provisioned online and local file");

                // Shared with the handler below across both directions; after the loop it holds
                // the last status reported.
                var status = SyncStatus.None;
                foreach (var direction in new[] { SyncDirection.Up, SyncDirection.Down })
                {
                    var service = new FileSyncService(cloudSyncService, cloudFileClientService);
                    // Waiting on this as well as on the begin task means the loop continues only
                    // after Finished, Failed or Cancelled has been reported.
                    var finished = new ManualResetEventSlim();
                    service.SyncProgress += (sender, e) => Console.WriteLine("  work {0} of {1}", e.CompletedWork, e.TotalWork);
                    service.CloudSyncProviderProgress += (sender, e) =>
                    {
                        Console.WriteLine("  {0}{1}", e.JobStatus, e.Exception == null ? "" : ": " + e.Exception.Message);
                        status = e.JobStatus;
                        if (status == SyncStatus.Finished || status == SyncStatus.Failed || status == SyncStatus.Cancelled)
                        {
                            finished.Set();
                        }
                    };

                    Console.WriteLine("Sync {0}:", direction);
                    // The exclusive scheduler of a new pair runs its tasks one at a time; Wait
                    // blocks until the begin task completes.
                    service.BeginSync(new SyncDetails(companyFileId, settings.DataFileGuid, path), direction, new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler).Wait();
                    finished.Wait();
                    Console.WriteLine("Sync {0} ended: {1}", direction, status);
                }

                // A failed upload sync doesn't change the code if the download then finishes.
                return status == SyncStatus.Finished ? 0 : 1;
            }
        }
    }
}
