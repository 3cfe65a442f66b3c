namespace Huxley.Sync.Client.Providers
{
    using System.Collections.Generic;
    using System.Data;

    public static class DataReaderExtensions
    {
        /// <summary>
        ///   Reads the remaining rows, each as an array of its values.
        /// </summary>
        public static IEnumerable<object[]> DataRecords(this IDataReader reader)
        {
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                yield return values;
            }
        }
    }
}
