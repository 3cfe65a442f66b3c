/*
 * Defines an exception whose one-argument form uses the code's enum name as the message, e.g.
 * GenericException gives the message "GenericException".
 */
namespace VALNEVIK.Huxley.API
{
    using System;

    /// <summary>
    ///   An application error with its code.
    /// </summary>
    [Serializable]
    public class HuxleyApplicationException : Exception
    {
        public HuxleyApplicationException(ExceptionCodes code)
            : this(code, code.ToString())
        {
        }

        public HuxleyApplicationException(ExceptionCodes code, string message)
            : base(message)
        {
        }
    }
}
