namespace VALNEVIK.Huxley.API.Core
{
    using System;

    /// <summary>
    ///   The running application; it creates the services a company file uses.
    /// </summary>
    public interface IApplication
    {
        object CreateService(Type serviceType);
    }
}
