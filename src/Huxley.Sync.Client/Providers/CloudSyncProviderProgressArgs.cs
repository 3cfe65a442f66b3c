/*
 * Event data that carries one SyncStatus, used to report which sync stage has been reached.
 */
using System;

namespace Huxley.Sync.Client.Providers
{
	public class CloudSyncProviderProgressArgs : EventArgs
	{
		public SyncStatus SyncStatus { get; private set; }
		public CloudSyncProviderProgressArgs(SyncStatus jobStatus)
		{
			SyncStatus = jobStatus;
		}
	}
}
