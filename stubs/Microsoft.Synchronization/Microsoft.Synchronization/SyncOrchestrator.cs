// Stand-in for Microsoft Sync Framework 2.1: runs upload and download passes between two providers.
using System;

namespace Microsoft.Synchronization
{
    public class SyncOrchestrator
    {
        private readonly object _lock = new object();
        private SyncOrchestratorState _state = SyncOrchestratorState.Ready;

        public SyncProvider LocalProvider { get; set; }

        public SyncProvider RemoteProvider { get; set; }

        public SyncDirectionOrder Direction { get; set; }

        public SyncOrchestratorState State
        {
            get { lock (_lock) { return _state; } }
        }

        public event EventHandler<SyncStagedProgressEventArgs> SessionProgress;

        /// <summary>
        /// This returns nothing, unlike the real Synchronize, which returns
        /// SyncOperationStatistics.
        /// </summary>
        public void Synchronize()
        {
            var local = LocalProvider as KnowledgeSyncProvider;
            var remote = RemoteProvider as KnowledgeSyncProvider;
            if (local == null || remote == null)
            {
                throw new InvalidOperationException("LocalProvider and RemoteProvider must be KnowledgeSyncProviders.");
            }

            // true = upload (local to remote), false = download.
            bool[] passes = Direction == SyncDirectionOrder.UploadAndDownload ? new[] { true, false } : new[] { false, true };
            lock (_lock)
            {
                if (_state != SyncOrchestratorState.Ready)
                {
                    throw new InvalidOperationException("A synchronization is already running.");
                }

                _state = passes[0] ? SyncOrchestratorState.UploadingAndDownloading : SyncOrchestratorState.DownloadingAndUploading;
            }

            try
            {
                foreach (bool upload in passes)
                {
                    if (upload)
                    {
                        RunPass(local, SyncProviderPosition.Local, remote, SyncProviderPosition.Remote);
                    }
                    else
                    {
                        RunPass(remote, SyncProviderPosition.Remote, local, SyncProviderPosition.Local);
                    }
                }
            }
            finally
            {
                lock (_lock)
                {
                    _state = SyncOrchestratorState.Ready;
                }
            }
        }

        public void Cancel()
        {
            lock (_lock)
            {
                if (_state == SyncOrchestratorState.Ready || _state == SyncOrchestratorState.Canceled)
                {
                    throw new InvalidOperationException("No synchronization is running.");
                }

                _state = SyncOrchestratorState.Canceling;
            }
        }

        private void RunPass(KnowledgeSyncProvider source, SyncProviderPosition sourcePosition, KnowledgeSyncProvider destination, SyncProviderPosition destinationPosition)
        {
            var context = new SyncSessionContext();
            var stats = new SyncSessionStatistics();
            CheckCanceled();
            source.BeginSession(sourcePosition, context);
            CheckCanceled();
            destination.BeginSession(destinationPosition, context);
            CheckCanceled();
            destination.GetSyncBatchParameters(out uint batchSize, out SyncKnowledge knowledge);
            uint done = 0;
            ChangeBatch batch;
            do
            {
                CheckCanceled();
                batch = source.GetChangeBatch(batchSize, knowledge, out object retriever);
                CheckCanceled();
                destination.ProcessChangeBatch(ConflictResolutionPolicy.ApplicationDefined, batch, retriever, new SyncCallbacks(), stats);
                done++;
                // Only the ChangeApplication stage is reported, counted in batches with a total
                // guessed one batch ahead, unlike the real orchestrator, which also reports change
                // detection and enumeration stages.
                SessionProgress?.Invoke(this, new SyncStagedProgressEventArgs(SessionProgressStage.ChangeApplication, done, batch.IsLastBatch ? done : done + 1));
            }
            while (!batch.IsLastBatch);

            CheckCanceled();
            source.EndSession(context);
            CheckCanceled();
            destination.EndSession(context);
        }

        private void CheckCanceled()
        {
            lock (_lock)
            {
                if (_state != SyncOrchestratorState.Canceling)
                {
                    return;
                }

                _state = SyncOrchestratorState.Canceled;
            }

            throw new SyncAbortedException();
        }
    }
}
