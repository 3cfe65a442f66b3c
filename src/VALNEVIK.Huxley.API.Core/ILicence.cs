namespace VALNEVIK.Huxley.API.Core
{
    using System;

    /// <summary>
    ///   The licence of a company file.
    /// </summary>
    public interface ILicence
    {
        Guid? DataFileGuid { get; }
    }
}
