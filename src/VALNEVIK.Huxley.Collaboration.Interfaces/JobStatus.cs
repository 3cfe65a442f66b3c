namespace VALNEVIK.Huxley.Collaboration.Interfaces
{
    using System.Runtime.Serialization;

    /// <summary>
    ///   The state of a job of the cloud sync service.
    /// </summary>
    [DataContract]
    public enum JobStatus
    {
        [EnumMember] None,
        [EnumMember] Created,
        [EnumMember] InProgress,
        [EnumMember] Applying,
        [EnumMember] RollingBack,
        [EnumMember] Succeeded,
        [EnumMember] Failed,
        [EnumMember] DataFileMissing,
        [EnumMember] Ready,
        [EnumMember] Cancelled,
        [EnumMember] FaultedGeneral,
        [EnumMember] FaultedValidation,
    }
}
