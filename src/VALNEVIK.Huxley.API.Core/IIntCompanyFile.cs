namespace VALNEVIK.Huxley.API.Core
{
    using System;

    /// <summary>
    ///   The application's internal view of a company file, local or online.
    /// </summary>
    public interface IIntCompanyFile : ICompanyFile
    {
        IApplication Application { get; }

        bool IsOnlineFile { get; }

        Guid Id { get; }

        ICompanyFileConnection Connection { get; }
    }
}
