// Stand-in for SQL-DMO, the COM library for managing SQL Server, which can't be had here. It holds only
// what MyInstaller calls, written from those callers, and does the work through the server it connects
// to, over System.Data.SqlClient.
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace SQLDMO
{
    public interface SQLServer
    {
        void Connect(string server, string login, string password);
        void DisConnect();
        Registry Registry { get; }
        void AttachDB(string name, string files);
    }

    public class Registry
    {
        private SqlConnection connection;

        internal Registry(SqlConnection connection)
        {
            this.connection = connection;
        }

        // The server's data root: master's file lies in <SQLDataRoot>/DATA.
        public string SQLDataRoot
        {
            get
            {
                SqlCommand cmd = new SqlCommand("SELECT filename FROM sysdatabases WHERE name = 'master'", connection);
                return Path.GetDirectoryName(Path.GetDirectoryName((string)cmd.ExecuteScalar()));
            }
        }
    }

    public class SQLServerClass : SQLServer
    {
        private SqlConnection connection;

        public void Connect(string server, string login, string password)
        {
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder();
            b.DataSource = server;
            b.InitialCatalog = "master";
            b.UserID = login;
            b.Password = password;
            connection = new SqlConnection(b.ConnectionString);
            connection.Open();
        }

        public void DisConnect()
        {
            connection.Close();
        }

        public Registry Registry
        {
            get { return new Registry(connection); }
        }

        // files: the bracketed paths, separated by a space, data file first.
        public void AttachDB(string name, string files)
        {
            SqlCommand cmd = new SqlCommand("sp_attach_db", connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@dbname", name);
            MatchCollection paths = Regex.Matches(files, @"\[([^\]]*)\]");
            for (int i = 0; i < paths.Count; i++)
                cmd.Parameters.AddWithValue("@filename" + (i + 1), paths[i].Groups[1].Value);
            cmd.ExecuteNonQuery();
        }
    }
}
