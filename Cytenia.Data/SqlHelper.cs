/*
 * Wraps SQL Server access through ADO.NET in one class whose connection string comes from a config
 * entry, a registry value or the ConnectionString property. Each public Execute overload picks
 * text or stored-procedure mode, and optionally a named transaction, then funnels into a private
 * overload that calls PrepareCommand and then the matching SqlCommand call. The DataSet, scalar,
 * non-query and XML methods open and close their own connection on every call. The ExecuteReader
 * methods use a connection the caller owns and leave it open. Errors raised inside their try
 * blocks reach callers as ArgumentException carrying the original message. A separate static class
 * writes a message and SQL text into a log table.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace Cytenia.Data
{
    /// <summary>
    /// In the four- and five-argument overloads a null transName runs the command without any
    /// transaction.
    /// </summary>
    internal interface ISqlHelper
    {

        string ConnectionString { get; set; }

        DataSet ExecuteDataSet(string dataSetName, string commandText, SqlParameter[] commandParameters);
        DataSet ExecuteDataSet(string dataSetName, string commandText, string transName);
        DataSet ExecuteDataSet(string dataSetName, string commandText, string transName, CommandType commandType, SqlParameter[] commandParameters);
        DataSet ExecuteDataSet(string dataSetName, string commandText);

        int ExecuteNonQuery(string commandText, SqlParameter[] commandParameters);
        int ExecuteNonQuery(string commandText, string transName);
        int ExecuteNonQuery(string commandText);
        int ExecuteNonQuery(string commandText, string transName, CommandType commandType, SqlParameter[] commandParameters);

        SqlDataReader ExecuteReader(SqlConnection connection, string commandText, string transName, SqlParameter[] commandParameters);
        SqlDataReader ExecuteReader(SqlConnection connection, string commandText, SqlParameter[] commandParameters);
        SqlDataReader ExecuteReader(SqlConnection connection, string commandText);

        object ExecuteScalar(string commandText, string transName);
        object ExecuteScalar(string commandText);
        object ExecuteScalar(string commandText, string transName, CommandType commandType, SqlParameter[] commandParameters);
        object ExecuteScalar(string commandText, SqlParameter[] commandParameters);

        XmlReader ExecuteXmlReader(string commandText, SqlParameter[] commandParameters);
        XmlReader ExecuteXmlReader(string commandText, string transName, CommandType commandType, SqlParameter[] commandParameters);
        XmlReader ExecuteXmlReader(string commandText);
        XmlReader ExecuteXmlReader(string commandText, string transName);
    }

    /// <summary>
    /// Holds only the connection string; each call builds, uses and disposes its own SqlCommand, so
    /// mConnection is the only state shared between calls.
    /// </summary>
    public sealed class SqlHelper : ISqlHelper
    {
        /// <summary>
        /// Leaves the connection string null; ConnectionString must be set before any method that
        /// opens its own connection is called.
        /// </summary>
        public SqlHelper()
        {
        }

        // 读取config文件的连接字符串
        public SqlHelper(string WebConfigDataBaseKey)
        {
            // Scans every configured connection string and keeps the one whose name compares equal
            // to the key; when several match the last one wins, and when none match mConnection
            // stays null.
            foreach (ConnectionStringSettings connsetting in ConfigurationManager.ConnectionStrings)
            {
                if (connsetting.Name.CompareTo(WebConfigDataBaseKey) == 0)
                {
                    this.mConnection = connsetting.ConnectionString;
                }
            }
        }

        // 读取注册表的连接字符串
        public SqlHelper(string RegDataBasePathKey, string RegDataBaseKey)
        {
            // Opens the subkey under HKEY_LOCAL_MACHINE read-only. OpenSubKey returns null for a
            // missing subkey, so the subkey must exist, and the value must be a string for the
            // cast on the next line to succeed.
            RegistryKey registrykey = Registry.LocalMachine.OpenSubKey(RegDataBasePathKey, false);
            mConnection = (string)registrykey.GetValue(RegDataBaseKey);
            registrykey.Close();
        }

        // 通过SQL命令生成 SqlCommand的实例
        private void PrepareCommand(SqlCommand command, SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            // Opens the connection only when it is not open yet, so a connection that already
            // carries a transaction is reused as is; the non-transactional ExecuteReader overloads
            // rely on this line to open the caller's connection.
            if (connection.State != ConnectionState.Open) { connection.Open(); }
            command.Connection = connection;
            command.CommandText = commandText;

            // A null transaction leaves the command outside any transaction; a non-null one must
            // belong to this same connection.
            if (transaction != null)
            {
                command.Transaction = transaction;
            }
            command.CommandType = commandType;

            // A null array attaches nothing, which the text overloads rely on since they always
            // pass null.
            if (commandParameters != null)
            {
                AttachParameters(command, commandParameters);
            }
        }

        // 给参数赋值
        private void AttachParameters(SqlCommand command, SqlParameter[] commandParameters)
        {
            foreach (SqlParameter p in commandParameters)
            {
                // An InputOutput parameter whose Value is null would not be sent to the server at
                // all; DBNull.Value sends SQL NULL instead. Input parameters with a null Value
                // pass through unchanged.
                if ((p.Direction == ParameterDirection.InputOutput) && (p.Value == null))
                {
                    p.Value = DBNull.Value;
                }
                // The caller's own SqlParameter objects are added, and a parameter can belong to
                // only one command's collection at a time; that is why each public method clears
                // cmd.Parameters in its finally block, so the same array can be passed again
                // later.
                command.Parameters.Add(p);
            }
        }

        // 执行SQL命令的主函数
        private SqlDataReader ExecuteReader(SqlCommand command, SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            PrepareCommand(command, connection, transaction, commandType, commandText, commandParameters);
            // The returned reader keeps using the connection, so that connection has to stay open
            // until the caller finishes reading.
            return command.ExecuteReader();
        }

        private DataSet ExecuteDataSet(string dataSetName, SqlCommand command, SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            PrepareCommand(command, connection, transaction, commandType, commandText, commandParameters);
            // Fill runs on the connection PrepareCommand already opened; an adapter leaves an open
            // connection open, so the public overload closes it. Each result set becomes one table
            // in the DataSet named dataSetName.
            SqlDataAdapter da = new SqlDataAdapter(command);
            DataSet ds = new DataSet(dataSetName);
            da.Fill(ds);
            return ds;
        }

        private object ExecuteScalar(SqlCommand command, SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            PrepareCommand(command, connection, transaction, commandType, commandText, commandParameters);
            // Returns the first column of the first row, null when there are no rows, and
            // DBNull.Value when that column holds NULL.
            return command.ExecuteScalar();
        }

        private int ExecuteNonQuery(SqlCommand command, SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            PrepareCommand(command, connection, transaction, commandType, commandText, commandParameters);
            // The count covers rows affected by INSERT, UPDATE and DELETE; for other statements,
            // or when counting is suppressed, it is -1.
            return command.ExecuteNonQuery();
        }

        private XmlReader ExecuteXmlReader(SqlCommand command, SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            PrepareCommand(command, connection, transaction, commandType, commandText, commandParameters);
            // The XML is copied while the connection is open: the public overload commits and
            // closes the connection before the caller reads the returned reader.
            StringBuilder xml = new StringBuilder();
            using (XmlReader reader = command.ExecuteXmlReader())
            {
                // The first Read moves onto the first node; on an empty result the reader is
                // already at EOF, the loop is skipped and a reader over an empty fragment is
                // returned.
                reader.Read();
                while (!reader.EOF)
                {
                    // Each ReadOuterXml returns the current node's markup and moves past it, so
                    // the loop advances one top-level node per pass until EOF.
                    xml.Append(reader.ReadOuterXml());
                }
            }
            XmlReaderSettings settings = new XmlReaderSettings();
            // A FOR XML result can have several top-level elements, for example one per row, so
            // the copy is parsed as a fragment rather than as a single-root document.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            return XmlReader.Create(new System.IO.StringReader(xml.ToString()), settings);
        }
        
        /// <summary>
        /// Read each time a method creates a new SqlConnection, so changing it only affects later
        /// calls.
        /// </summary>
        private string mConnection;
        public string ConnectionString
        {
            get { return mConnection; }
            set { mConnection = value; }
        }

        #region ExecuteReader

        /// <summary>
        /// Runs commandText as plain SQL on the caller's connection. Closing the reader does not
        /// close the connection; the caller must close both.
        /// </summary>
        public SqlDataReader ExecuteReader(SqlConnection connection, string commandText)
        {
            SqlDataReader retval = null;
            SqlCommand cmd = new SqlCommand();

            try
            {
                retval = ExecuteReader(cmd, connection, null, CommandType.Text, commandText, null);
            }
            catch (Exception e)
            {
                // Callers only ever catch ArgumentException here, with the original message but
                // not the original exception type.
                throw new ArgumentException(e.Message);
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Parameters.Clear();
                    cmd.Dispose();
                }
            }
            return retval;
        }

        /// <summary>
        /// Same as the text overload, except commandText names a stored procedure and the array
        /// supplies its parameters.
        /// </summary>
        public SqlDataReader ExecuteReader(SqlConnection connection, string commandText, SqlParameter[] commandParameters)
        {
            SqlDataReader retval = null;
            SqlCommand cmd = new SqlCommand();

            try
            {
                retval = ExecuteReader(cmd, connection, null, CommandType.StoredProcedure, commandText, commandParameters);
            }
            catch (Exception e)
            {
                throw new ArgumentException(e.Message);
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Parameters.Clear();
                    cmd.Dispose();
                }
            }
            return retval;
        }

        /// <summary>
        /// Opens the connection if needed, starts a transaction named transName on it, runs the
        /// stored procedure and commits as soon as ExecuteReader returns, before the caller reads
        /// any row. The connection is left open whether the call succeeds or fails.
        /// </summary>
        public SqlDataReader ExecuteReader(SqlConnection connection, string commandText, string transName, SqlParameter[] commandParameters)
        {
            SqlDataReader retval = null;
            SqlCommand cmd = new SqlCommand();
            SqlTransaction transaction = null;
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                transaction = connection.BeginTransaction(transName);
                retval = ExecuteReader(cmd, connection, transaction, CommandType.StoredProcedure, commandText, commandParameters);
                transaction.Commit();
            }
            catch (Exception e)
            {
                // transaction is still null when Open or BeginTransaction failed, and then there
                // is nothing to roll back.
                if (transaction != null)
                    transaction.Rollback(transName);
                throw new ArgumentException(e.Message);
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Dispose();
                }

                if (cmd != null)
                {
                    cmd.Parameters.Clear();
                    cmd.Dispose();
                }
            }
            return retval;
        }

        #endregion

        #region ExecuteDataSet
        public DataSet ExecuteDataSet(string dataSetName, string commandText)
        {
            return ExecuteDataSet(dataSetName, commandText, null, CommandType.Text, null);
        }

        public DataSet ExecuteDataSet(string dataSetName, string commandText, SqlParameter[] commandParameters)
        {
            return ExecuteDataSet(dataSetName, commandText, null, CommandType.StoredProcedure, commandParameters);
        }

        /// <summary>
        /// Unlike the scalar, non-query and XML two-argument transName overloads, this one runs
        /// commandText as a stored procedure rather than as text.
        /// </summary>
        public DataSet ExecuteDataSet(string dataSetName, string commandText, string transName)
        {
            return ExecuteDataSet(dataSetName, commandText, transName, CommandType.StoredProcedure, null);
        }

        /// <summary>
        /// Opens a fresh connection from mConnection, optionally wraps the single command in a
        /// transaction named transName, fills a new DataSet and closes the connection before
        /// returning, so the DataSet holds the data without needing the connection.
        /// </summary>
        public DataSet ExecuteDataSet(string dataSetName, string commandText, string transName, CommandType commandType, SqlParameter[] commandParameters)
        {
            SqlConnection cn = null;
            SqlCommand cmd = null;
            DataSet retds = null;
            SqlTransaction transaction = null;
            try
            {
                // If ConnectionString was never set, Open fails on this connection and the caller
                // receives ArgumentException.
                cn = new SqlConnection(mConnection);
                cn.Open();
                cmd = new SqlCommand();

                if (transName != null)
                    transaction = cn.BeginTransaction(transName);

                retds = ExecuteDataSet(dataSetName, cmd, cn, transaction, commandType, commandText, commandParameters);

                // Commit runs only after Fill has read every row, so an error during Fill leads to
                // the rollback below instead.
                if (transName != null)
                    transaction.Commit();
            }
            catch (Exception e)
            {
                if (transaction != null)
                    transaction.Rollback(transName);
                throw new ArgumentException(e.Message);
            }
            finally
            {
                // Close is skipped when the connection never opened, while Dispose runs in either
                // case.
                if (cn != null)
                {
                    if (cn.State == ConnectionState.Open)
                    {
                        cn.Close();
                    }
                    cn.Dispose();
                }

                if (cmd != null)
                {
                    cmd.Parameters.Clear();
                    cmd.Dispose();
                }
            }
            return retds;
        }
        #endregion

        #region ExecuteScalar
        public object ExecuteScalar(string commandText)
        {
            return ExecuteScalar(commandText, null, CommandType.Text, null);
        }

        /// <summary>
        /// Runs commandText as text, not as a stored procedure, inside a transaction named
        /// transName.
        /// </summary>
        public object ExecuteScalar(string commandText, string transName)
        {
            return ExecuteScalar(commandText, transName, CommandType.Text, null);
        }

        public object ExecuteScalar(string commandText, SqlParameter[] commandParameters)
        {
            return ExecuteScalar(commandText, null, CommandType.StoredProcedure, commandParameters);
        }

        /// <summary>
        /// Follows the same connection and transaction steps as the five-argument ExecuteDataSet;
        /// the value is read before Commit and returned after the connection has been closed.
        /// </summary>
        public object ExecuteScalar(string commandText, string transName, CommandType commandType, SqlParameter[] commandParameters)
        {
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlTransaction transaction = null;
            object retobj = null;
            try
            {
                cn = new SqlConnection(mConnection);
                cn.Open();

                if (transName != null)
                    transaction = cn.BeginTransaction(transName);

                cmd = new SqlCommand();

                retobj = ExecuteScalar(cmd, cn, transaction, commandType, commandText, commandParameters);

                if (transName != null)
                    transaction.Commit();
            }
            catch (Exception e)
            {
                if (transaction != null)
                    transaction.Rollback(transName);
                throw new ArgumentException(e.Message);
            }
            finally
            {
                // The transaction is disposed before its connection is closed.
                if (transaction != null)
                {
                    transaction.Dispose();
                }

                if (cn != null)
                {
                    if (cn.State == ConnectionState.Open)
                    {
                        cn.Close();
                    }
                    cn.Dispose();
                }

                if (cmd != null)
                {
                    cmd.Parameters.Clear();
                    cmd.Dispose();
                }
            }
            return retobj;
        }
        #endregion

        #region ExecuteNonQuery
        public int ExecuteNonQuery(string commandText)
        {
            return ExecuteNonQuery(commandText, null, CommandType.Text, null);
        }

        public int ExecuteNonQuery(string commandText, string transName)
        {
            return ExecuteNonQuery(commandText, transName, CommandType.Text, null);
        }

        public int ExecuteNonQuery(string commandText, SqlParameter[] commandParameters)
        {
            return ExecuteNonQuery(commandText, null, CommandType.StoredProcedure, commandParameters);
        }

        /// <summary>
        /// Returns the count from the private overload; any error throws instead of returning, so
        /// the initial 0 is never returned after a failure.
        /// </summary>
        public int ExecuteNonQuery(string commandText, string transName, CommandType commandType, SqlParameter[] commandParameters)
        {
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlTransaction transaction = null;
            int val = 0;
            try
            {
                cn = new SqlConnection(mConnection);
                cn.Open();

                if (transName != null)
                    transaction = cn.BeginTransaction(transName);
                cmd = new SqlCommand();

                val = ExecuteNonQuery(cmd, cn, transaction, commandType, commandText, commandParameters);
                if (transName != null)
                    transaction.Commit();
            }
            catch (Exception e)
            {
                if (transaction != null)
                    transaction.Rollback(transName);

                throw new ArgumentException(e.Message);
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Dispose();
                }

                if (cn != null)
                {
                    if (cn.State == ConnectionState.Open)
                    {
                        cn.Close();
                    }
                    cn.Dispose();
                }

                if (cmd != null)
                {
                    cmd.Parameters.Clear();
                    cmd.Dispose();
                }
            }
            return val;
        }
        #endregion

        #region ExecuteXmlReader

        /// <summary>
        /// The command must produce XML, for example from a FOR XML query; it runs as text with no
        /// parameters or transaction.
        /// </summary>
        public XmlReader ExecuteXmlReader(string commandText)
        {
            return ExecuteXmlReader(commandText, null, CommandType.Text, null);
        }

        public XmlReader ExecuteXmlReader(string commandText, string transName)
        {
            return ExecuteXmlReader(commandText, transName, CommandType.Text, null);
        }

        /// <summary>
        /// Stored-procedure form: commandText is the procedure name and the array holds its
        /// parameters.
        /// </summary>
        public XmlReader ExecuteXmlReader(string commandText, SqlParameter[] commandParameters)
        {
            return ExecuteXmlReader(commandText, null, CommandType.StoredProcedure, commandParameters);
        }

        /// <summary>
        /// This follows the same connection and transaction pattern as ExecuteNonQuery, but returns
        /// an XmlReader over a copy of the XML that SqlCommand.ExecuteXmlReader produced.
        /// </summary>
        public XmlReader ExecuteXmlReader(string commandText, string transName, CommandType commandType, SqlParameter[] commandParameters)
        {
            SqlConnection cn = null;
            SqlCommand cmd = null;
            SqlTransaction transaction = null;
            XmlReader retval = null;
            try
            {
                cn = new SqlConnection(mConnection);
                cn.Open();

                if (transName != null)
                    transaction = cn.BeginTransaction(transName);
                cmd = new SqlCommand();

                retval = ExecuteXmlReader(cmd, cn, transaction, commandType, commandText, commandParameters);


                if (transName != null)
                    transaction.Commit();
            }
            catch (Exception e)
            {
                if (transaction != null)
                    transaction.Rollback(transName);
                throw new ArgumentException(e.Message);
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Dispose();
                }

                if (cn != null)
                {
                    if (cn.State == ConnectionState.Open)
                    {
                        cn.Close();
                    }
                    cn.Dispose();
                }

                if (cmd != null)
                {
                    cmd.Parameters.Clear();
                    cmd.Dispose();
                }
            }
            return retval;
        }
        #endregion

    }

    /// <summary>
    /// Exposes only a static method; the private constructor prevents instances.
    /// </summary>
    public sealed class DBErrorHint
    {

        private DBErrorHint() { }

        /// <summary>
        /// This builds one text batch that creates sys_cytenia_log if it is not already a user
        /// table, then inserts the message and the SQL text. It uses its own connection, so it does
        /// not take part in any transaction held by SqlHelper.
        /// </summary>
        public static void SaveErrorHint(string message, string connectionString, string commandText)
        {
            StringBuilder cmdBuilder = new StringBuilder();
            SqlConnection con = null;
            SqlCommand cmd = null;

            // The Append fragments are joined without separators, so each piece relies on its own
            // leading or trailing space or on a parenthesis to stay apart from the next keyword.
            cmdBuilder.Append("if not exists (select * from dbo.sysobjects where id = object_id(N'dbo.sys_cytenia_log') and OBJECTPROPERTY(id, N'IsUserTable') = 1)");
            cmdBuilder.Append("begin ");
            cmdBuilder.Append("CREATE TABLE sys_cytenia_log ( ");
            cmdBuilder.Append(" id int IDENTITY (1, 1) NOT NULL primary key,");
            // Both text columns hold at most 2000 characters each.
            cmdBuilder.Append(" logmessage nvarchar(2000) COLLATE Chinese_PRC_CI_AS  NULL ,");
            cmdBuilder.Append(" logsql nvarchar(2000) COLLATE Chinese_PRC_CI_AS  NULL ,");
            // logdate is left out of the insert column list, so this default fills it with the
            // server's time at insert.
            cmdBuilder.Append(" logdate datetime  NULL  default(getdate())"); 
            cmdBuilder.Append(" )");
            cmdBuilder.Append(" end ");
            // The values go in as parameters, so quotes inside the message or SQL text need no
            // escaping.
            cmdBuilder.Append(" insert into sys_cytenia_log (logmessage,logsql) select @logmessage,@logsql");
            // No catch here: a failure to connect, create the table or insert propagates to the
            // caller after the finally block has disposed whatever was created.
            try
            {
                con = new SqlConnection(connectionString);
                con.Open();
                cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.Connection = con;
                cmd.CommandText = cmdBuilder.ToString();
                // A parameter added with a null value would not be sent, so a null message or SQL
                // text is stored as an empty string instead.
                cmd.Parameters.AddWithValue("@logmessage", message ?? string.Empty);
                cmd.Parameters.AddWithValue("@logsql", commandText ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
            finally
            { 
                
                if (cmd != null)
                {
                    cmd.Dispose();
                }

                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }
        
    }
}
