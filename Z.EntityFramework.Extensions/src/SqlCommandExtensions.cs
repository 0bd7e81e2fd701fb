/*
 * Runs a SqlCommand through a SqlDataAdapter and returns every result set it produces as tables of
 * a new DataSet.
 */
using System.Data;
using System.Data.SqlClient;

internal static class SqlCommandExtensions
{
    public static DataSet ExecuteDataSet(this SqlCommand sqlCommand)
    {
        DataSet dataSet = new DataSet();

        using (SqlDataAdapter adapter = new SqlDataAdapter(sqlCommand))
        {
            adapter.Fill(dataSet);
        }

        return dataSet;
    }
}
