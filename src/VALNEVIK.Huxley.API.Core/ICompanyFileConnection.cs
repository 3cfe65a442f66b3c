namespace VALNEVIK.Huxley.API.Core
{
    /// <summary>
    ///   The connection of a company file to its library.
    /// </summary>
    public interface ICompanyFileConnection
    {
        string LibraryPath { get; }
    }
}
