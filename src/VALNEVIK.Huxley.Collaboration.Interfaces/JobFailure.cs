/*
 * Holds the error code and message of a failed job, in the form GetFailure of the cloud sync
 * service returns them.
 */
namespace VALNEVIK.Huxley.Collaboration.Interfaces
{
    using System.Runtime.Serialization;

    /// <summary>
    ///   Why a job failed.
    /// </summary>
    [DataContract]
    public class JobFailure
    {
        [DataMember]
        public int ErrorCode { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
