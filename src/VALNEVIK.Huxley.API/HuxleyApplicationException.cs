namespace VALNEVIK.Huxley.API
{
    using System;
    using System.Runtime.Serialization;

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
            Code = code;
        }

        protected HuxleyApplicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public ExceptionCodes Code { get; private set; }
    }
}
