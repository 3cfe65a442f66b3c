namespace VALNEVIK.Huxley.API
{
    /// <summary>
    ///   Codes of the errors the application reports.
    /// </summary>
    public enum ExceptionCodes
    {
        GenericException,

        ArgumentExceptionNoParamName,
    }
}
