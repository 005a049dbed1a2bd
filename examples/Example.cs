// The library's example: builds SqlHelper("uni_dbconnection") from this program's own config file
// (Example.exe.config) and prints the rows of the query given on the command line, a line a row.
//   mono bin/Example/Example.exe "SELECT name, filename FROM sysdatabases"
using System;
using System.Data;
using Cytenia.Data;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            SqlHelper helper = new SqlHelper("uni_dbconnection");
            DataSet ds = helper.ExecuteDataSet("rows", args[0]);
            foreach (DataTable table in ds.Tables)
                foreach (DataRow row in table.Rows)
                    Console.WriteLine(string.Join("\t", Array.ConvertAll(row.ItemArray, Convert.ToString)));
        }
    }
}
