namespace Huxley.Sync.Core.Providers
{
    using System;
    using System.Data;
    using System.Linq;

    public static class DataSetExtensions
    {
        /// <summary>
        ///   Makes every DateTime column of every table of the data set keep its values as they are, with no time zone.
        /// </summary>
        public static void TransformDateTimeToUnspecified(this DataSet dataSet)
        {
            foreach (var column in dataSet.Tables.Cast<DataTable>().SelectMany(table => table.Columns.Cast<DataColumn>()))
            {
                if (column.DataType == typeof(DateTime))
                {
                    column.DateTimeMode = DataSetDateTime.Unspecified;
                }
            }
        }
    }
}
