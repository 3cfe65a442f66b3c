/*
 * Event data holding one UploadProvisioningStatus, which is set only through the constructor.
 */
using System;

namespace Huxley.Sync.Client
{
    public class LocalFileUploadEventArgs : EventArgs
    {
        public UploadProvisioningStatus UploadProvisioningStatus { get; private set; }

        public LocalFileUploadEventArgs(UploadProvisioningStatus uploadProvisioningStatus)
        {
            UploadProvisioningStatus = uploadProvisioningStatus;
        }
    }
}
