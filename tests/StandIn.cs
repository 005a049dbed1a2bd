using System;
using System.IO;
using Cytenia.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Starts the SQL Server stand-in once, on the port that App.config names, over a new data root.
    static class StandIn
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

        static StandIn()
        {
            SqlServer.Program.Start(new string[] { "14331", Root, "sa", "secret" });
        }

        public static string Connection(string database)
        {
            return "Data Source=127.0.0.1,14331;Initial Catalog=" + database + ";User ID=sa;Password=secret;";
        }

        // A new database on the stand-in, and a SqlHelper connected to it.
        public static SqlHelper NewDatabase(string name)
        {
            SqlHelper master = new SqlHelper();
            master.ConnectionString = Connection("master");
            master.ExecuteNonQuery("CREATE DATABASE [" + name + "]");
            SqlHelper helper = new SqlHelper();
            helper.ConnectionString = Connection(name);
            return helper;
        }
    }
}
