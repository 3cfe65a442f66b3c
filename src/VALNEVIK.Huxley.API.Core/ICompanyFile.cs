namespace VALNEVIK.Huxley.API.Core
{
    /// <summary>
    ///   A company file of the application; the application hands it in.
    /// </summary>
    public interface ICompanyFile
    {
        ILicence Licence { get; }
    }
}
