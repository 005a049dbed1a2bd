/*
 * Installs a web application from a Windows Installer run: Install copies the setup parameters
 * into fields, then creates an IIS virtual directory over the install folder, rewrites the
 * connection string in web.config and restores a database from a backup file shipped in that
 * folder. WriteWebConfig also creates the shared SqlConnection to master, so it has to run before
 * RestoreDB, which reads the backup's logical file names through GetDbLogical and then drops and
 * restores through ExecuteSql. Those helpers share one SqlCommand field and open its connection
 * through ConnectDatabase. Most failures show an Abort/Retry/Ignore box; only Abort becomes an
 * InstallException, while Retry and Ignore both let installation go on.
 */
namespace ClassLibrary1
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Data.SqlClient;
    using System.DirectoryServices;
    using System.IO;
    using System.Management;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;

    /// <summary>
    /// RunInstaller(true) lets the installation tools find this class and call its Install and
    /// Uninstall overrides.
    /// </summary>
    [RunInstaller(true)]
    public class MyInstaller : Installer
    {
        /// <summary>
        /// Holds the logical file names read from the backup listing in the order the rows arrive:
        /// index 0 is used as the data file and index 1 as the log file.
        /// </summary>
        private string[] oValues = new string[2];
        /// <summary>
        /// Stays empty until GetDbLogical builds the RESTORE statement; RestoreDB runs it only when
        /// that call returns true.
        /// </summary>
        private string restoreSql = "";
        public static string VirDirSchemaName = "IIsWebVirtualDir";
        /// <summary>
        /// These settings and physicaldir, virtualdir, iis and dbpath are copied from the installer
        /// parameters in Install, and the other methods read them from the fields rather than from
        /// Context.
        /// </summary>
        private string dbname;
        private string dbserver;
        private string user;
        private string pwd;
        private string iis;
        private string physicaldir;
        private string virtualdir;
        private string _target;
        private DirectoryEntry _iisServer;
        private ManagementScope _scope;
        private ConnectionOptions _connection;
        /// <summary>
        /// Assigned only in WriteWebConfig, against master with the same server and credentials;
        /// every SqlCommand built by ExecuteSql and GetDbLogical runs on it.
        /// </summary>
        private SqlConnection oConn;
        /// <summary>
        /// Replaced by each ExecuteSql and GetDbLogical call; ConnectDatabase works on whichever
        /// command is current, so it must be assigned before that call.
        /// </summary>
        private SqlCommand Command;
        /// <summary>
        /// Folder for the restored data and log files; blank means the server's own data folder.
        /// </summary>
        private string dbpath;
        private IContainer components;

        public MyInstaller()
        {
            InitializeComponent();
        }

        private void WriteWebConfig()
        {
            try
            {
                // web.config is expected directly in the install folder. A missing file throws
                // here, and the catch below treats that like any other failure.
                string connfile = Context.Parameters["targetdir"] + "/web.config";

                FileInfo fi = new FileInfo(connfile);

                if (!fi.Exists)
                    throw new InstallException("缺少配置文件 :" + Context.Parameters["targetdir"] + "/web.config");

                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(fi.FullName);
                //获得我们的根节点   configuration 
                XmlNode xNode = xDoc["configuration"];

                // Only add entries named uni_dbconnection are rewritten; the rest of the file is
                // saved back unchanged.
                foreach (XmlNode node in xNode["connectionStrings"])
                {
                    if (node.Name == "add" && node.Attributes.GetNamedItem("name").Value == "uni_dbconnection")
                    {
                        XmlNode xAttr = node.Attributes.GetNamedItem("connectionString");
                        // The catalog is the chosen database, so for server DB1, database Shop and
                        // user sa the value becomes Data Source=DB1;Initial Catalog=Shop;User
                        // ID=sa;Password=...; with the entered password.
                        xAttr.Value = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                            this.dbserver, this.dbname, this.user, this.pwd);

                        // The shared connection points at master rather than the new database,
                        // because that database is dropped and restored later and cannot be the
                        // connection's own context while that happens.
                        oConn = new SqlConnection(string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                        this.dbserver, "master", this.user, this.pwd));
                    }
                }

                xDoc.Save(fi.FullName);
            }
            catch
            {
                // Abort fails the installation; Retry or Ignore returns without saving anything,
                // and Install goes on to the database step.
                if (System.Windows.Forms.MessageBox.Show(
                                     "Web.config 配置错误！",
                                      "安装提示",
                                      System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore,
                                      System.Windows.Forms.MessageBoxIcon.Hand,
                                      System.Windows.Forms.MessageBoxDefaultButton.Button1
                                      ) == System.Windows.Forms.DialogResult.Abort)
                    throw new InstallException("Web.config 配置错误！");
            }
        }

        private void CreateVirtualDir()
        {
            try
            {
                // The directory is created under the root of IIS site 1 on the host given by the
                // iis parameter, through the ADSI IIS provider.
                string servicePath = "IIS://" + this.iis + "/W3SVC/1/ROOT";
                DirectoryEntry parentEntry = new DirectoryEntry(servicePath);
                // Any existing virtual directory with the same name is removed first, so
                // installing again replaces it instead of failing on a duplicate. Find throws, rather
                // than returning null, when there is none yet.
                DirectoryEntry childEntry = null;
                try
                {
                    childEntry = parentEntry.Children.Find(virtualdir, parentEntry.SchemaClassName);
                }
                catch (System.Runtime.InteropServices.COMException)
                { }
                if (childEntry != null)
                {
                    parentEntry.Children.Remove(childEntry);
                    parentEntry.CommitChanges();
                }
                // The new entry takes the parent's schema class, the same class Find searched with
                // above.
                DirectoryEntry newVirtualFolder = parentEntry.Children.Add(virtualdir, parentEntry.SchemaClassName);
                newVirtualFolder.Properties["Path"][0] = physicaldir;
                newVirtualFolder.Properties["AppIsolated"][0] = 2;
                newVirtualFolder.Properties["AccessScript"][0] = true;
                // AppCreate makes the directory an IIS application; the friendly name is set after
                // it, and both the child and the parent are committed.
                newVirtualFolder.Invoke("AppCreate", new object[] { true });

                newVirtualFolder.Properties["AppFriendlyName"][0] = virtualdir;
                newVirtualFolder.CommitChanges();

                parentEntry.CommitChanges();
            }
            catch
            {
                if (System.Windows.Forms.MessageBox.Show(
                                     "虚拟目录创建失败！",
                                      "Error",
                                      System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore,
                                      System.Windows.Forms.MessageBoxIcon.Hand,
                                      System.Windows.Forms.MessageBoxDefaultButton.Button1
                                      ) == System.Windows.Forms.DialogResult.Abort)
                    throw new InstallException("虚拟目录创建失败！");
            }
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            try
            {
                // If any parameter is missing, ToString throws here. The message is shown, and
                // unless the user picks Abort installation continues with the fields set so far.
                this.physicaldir = Context.Parameters["targetdir"].ToString();
                this.virtualdir = Context.Parameters["virdir"].ToString();
                this.dbname = Context.Parameters["dbname"].ToString();
                this.dbserver = Context.Parameters["server"].ToString();
                this.user = Context.Parameters["user"].ToString();
                this.pwd = Context.Parameters["pwd"].ToString();
                this.iis = Context.Parameters["iis"].ToString();
                this.dbpath = Context.Parameters["dbpath"].ToString();
                // A blank path only informs the user; GetDbLogical picks the server's data folder
                // later.
                if (string.IsNullOrEmpty(dbpath.Trim()))
                    MessageBox.Show("数据库安装到默认数据库路径下！", "安装提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch
            {
                if (System.Windows.Forms.MessageBox.Show(
                                     "安装过程中出错！",
                                      "安装提示",
                                      System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore,
                                      System.Windows.Forms.MessageBoxIcon.Hand,
                                      System.Windows.Forms.MessageBoxDefaultButton.Button1
                                      ) == System.Windows.Forms.DialogResult.Abort)
                    throw new InstallException("安装过程中出错！");
            }
            // The order matters: WriteWebConfig creates oConn, which RestoreDB needs, so it cannot
            // move after the restore.
            this.CreateVirtualDir();
            this.WriteWebConfig();
            this.RestoreDB(this.dbname);
        }

        /// <summary>
        /// Only the base uninstall runs here; a null saved state stops it with an exception first.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            if (savedState == null)
            {
                throw new ApplicationException("未能卸载！");
            }

            base.Uninstall(savedState);
        }

        /// <summary>
        /// Returns true only when the file listing succeeded and both the drop and the restore ran
        /// without an exception.
        /// </summary>
        protected bool RestoreDB(string DBName)
        {
            string targetdir = Context.Parameters["targetdir"];

            bool re = false;
            // The backup path is plain concatenation, so targetdir must end with a separator:
            // C:\Site\ gives C:\Site\data.bak. Quotes inside the path are doubled so the literal
            // stays intact.
            string fileListSql = "RESTORE FILELISTONLY FROM DISK = '" + QuoteLiteral(targetdir + "data.bak") + "'";
            try
            {
                // GetDbLogical fills restoreSql with the RESTORE statement. Only its result decides
                // whether the drop and restore run.
                if (GetDbLogical(DBName, fileListSql))
                {
                    // An existing database with the same name is dropped first so RESTORE can
                    // create it fresh.
                    ExecuteSql("master", "USE MASTER IF EXISTS (SELECT NAME FROM SYSDATABASES WHERE NAME='"
                         + QuoteLiteral(DBName) + "') DROP DATABASE " + QuoteName(DBName));

                    ExecuteSql("master", this.restoreSql);
                    re = true;
                }
            }
            catch (InstallException)
            {
                throw;
            }
            catch
            {
                if (System.Windows.Forms.MessageBox.Show(
                                     "数据库恢复出错！",
                                      "安装提示",
                                      System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore,
                                      System.Windows.Forms.MessageBoxIcon.Hand,
                                      System.Windows.Forms.MessageBoxDefaultButton.Button1
                                      ) == System.Windows.Forms.DialogResult.Abort)
                    throw new InstallException("数据库恢复出错！");
            }
            finally
            {
                // The backup file is deleted whether the restore succeeded or not; a failed delete
                // is ignored.
                try
                {
                    System.IO.File.Delete(targetdir + "data.bak");
                }
                catch
                { }
            }
            return re;
        }

        /// <summary>
        /// Doubles single quotes for use inside a T-SQL string literal: O'Brien becomes O''Brien,
        /// and null becomes an empty string.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Brackets a T-SQL identifier and doubles any closing bracket: a]b becomes [a]]b].
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Runs a statement on oConn in the given database and always closes the connection
        /// afterwards. If the connection cannot open, the statement is skipped without an
        /// exception, unless the user picks Abort.
        /// </summary>
        private void ExecuteSql(string DataBaseName, string sqlstring)
        {
            Command = new SqlCommand(sqlstring, oConn);
            if (ConnectDatabase())
            {
                try
                {
                    // The database is switched on the open connection before the statement runs,
                    // so every statement here executes in the named database.
                    Command.Connection.ChangeDatabase(DataBaseName);

                    Command.ExecuteNonQuery();
                }
                finally
                {
                    // The connection is closed even when the statement throws, so the next
                    // ConnectDatabase call opens it again.
                    Command.Connection.Close();
                }
            }
        }

        /// <summary>
        /// Reads the logical file names from the backup and builds the RESTORE statement into
        /// restoreSql, placing the files in either the server's data folder or dbpath.
        /// </summary>
        private bool GetDbLogical(string DataBaseName, string sqlstring)
        {
            string dbMDFFile = "", dbLDFFile = "";
            SQLDMO.SQLServer sqlserver = null;
            bool built = false;
            int i = 0;
            SqlDataReader reader = null;
            Command = new SqlCommand(sqlstring, oConn);

            if (ConnectDatabase())
            {

                try
                {

                    // SQL-DMO opens its own connection only to read the server's data root; the
                    // backup listing still runs on oConn.
                    sqlserver = new SQLDMO.SQLServerClass();
                    sqlserver.Connect(this.dbserver, this.user, this.pwd);

                    // The default target is the DATA folder beneath the server's data root.
                    string dbdir = System.IO.Path.Combine(sqlserver.Registry.SQLDataRoot, "DATA");

                    // A blank dbpath, or that exact text, selects the default folder; any other
                    // value is used as a folder path and created when missing.
                    if (string.IsNullOrEmpty(dbpath.Trim()) || dbpath.Equals("默认安装路径"))
                    {
                        dbMDFFile = System.IO.Path.Combine(dbdir, DataBaseName + ".mdf");
                        dbLDFFile = System.IO.Path.Combine(dbdir, DataBaseName + ".ldf");
                    }
                    else
                    {
                        if (!System.IO.Directory.Exists(dbpath))
                        {
                            try
                            {
                                System.IO.Directory.CreateDirectory(dbpath);
                            }
                            catch
                            {
                                if (System.Windows.Forms.MessageBox.Show(
                                             "创建数据库安装目录失败！",
                                              "安装提示",
                                              System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore,
                                              System.Windows.Forms.MessageBoxIcon.Hand,
                                              System.Windows.Forms.MessageBoxDefaultButton.Button1
                                              ) == System.Windows.Forms.DialogResult.Abort)
                                    throw new InstallException("创建数据库安装目录失败！");
                            }
                        }

                        // Data and log files are named after the database, for example Shop.mdf
                        // and Shop.ldf in the chosen folder.
                        dbMDFFile =System.IO.Path.Combine(dbpath, DataBaseName + ".mdf");
                        dbLDFFile = System.IO.Path.Combine(dbpath, DataBaseName + ".ldf");
                    }

                    Command.Connection.ChangeDatabase("master");

                    // RESTORE FILELISTONLY returns one row per file in the backup, and column 0 of
                    // each row is the file's logical name.
                    reader = Command.ExecuteReader();

                    while (reader.Read())
                    {
                        oValues[i] = reader.GetString(0);
                        i = i + 1;
                    }

                    string DB_MDF_TEXT = oValues[0].ToString();

                    string DB_LDF_TEXT = oValues[1].ToString();

                    // MOVE relocates each logical file to the chosen folder. The backup path here
                    // uses physicaldir, which holds the same targetdir parameter that RestoreDB
                    // uses.
                    this.restoreSql = "RESTORE DATABASE " + QuoteName(DataBaseName) + " FROM DISK = '" + QuoteLiteral(physicaldir + "data.bak") + "'" +
                        " " + " WITH MOVE '" + QuoteLiteral(DB_MDF_TEXT) + "' TO '" + QuoteLiteral(dbMDFFile) + "', " +
                        " MOVE '" + QuoteLiteral(DB_LDF_TEXT) + "' TO '" + QuoteLiteral(dbLDFFile) + "'";
                    // Set only after the statement is fully built, so any exception above leaves
                    // the method returning false.
                    built = true;
                }
                catch (InstallException)
                {
                    throw;
                }
                catch
                {
                    if (System.Windows.Forms.MessageBox.Show(
                                         "数据库安装文件有错误！",
                                          "安装提示",
                                          System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore,
                                          System.Windows.Forms.MessageBoxIcon.Hand,
                                          System.Windows.Forms.MessageBoxDefaultButton.Button1
                                          ) == System.Windows.Forms.DialogResult.Abort)
                        throw new InstallException("数据库安装文件有错误！");
                }
                finally
                {
                    // Cleanup runs on both success and failure: the reader, the connection and the
                    // SQL-DMO session are each closed.
                    if (reader != null)
                    {
                        reader.Close();
                        reader.Dispose();
                    }

                    Command.Connection.Close();
                    if (Command != null)
                        Command.Dispose();

                    if (sqlserver != null)
                        sqlserver.DisConnect();
                }
            }
            return built;
        }

        /// <summary>
        /// Opens the shared command's connection only if it is not already open. On failure it
        /// shows a message and returns false, or throws if the user picks Abort.
        /// </summary>
        private bool ConnectDatabase()
        {
            // An already open connection is reused, which is how GetDbLogical's reader and its
            // cleanup share the connection.
            if (Command.Connection.State != System.Data.ConnectionState.Open)
            {
                try
                {
                    Command.Connection.Open();
                }
                catch
                {
                    if (System.Windows.Forms.MessageBox.Show(
                                         "无法连接数据库！",
                                          "Error",
                                          System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore,
                                          System.Windows.Forms.MessageBoxIcon.Hand,
                                          System.Windows.Forms.MessageBoxDefaultButton.Button1
                                          ) == System.Windows.Forms.DialogResult.Abort)
                        throw new InstallException("无法连接数据库！");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Attaches dbtest.mdf and dbtest_Log.ldf from the install folder under DbName through
        /// SQL-DMO. An empty name only shows a warning and the attach is still tried; attach errors
        /// return quietly, and the server session is always disconnected.
        /// </summary>
        private void createDB(string DbName)
        {
            SQLDMO.SQLServer oSQL = new SQLDMO.SQLServerClass();
            oSQL.Connect(this.dbserver, this.user, this.pwd);
            if (DbName == "")
            {
                System.Windows.Forms.MessageBox.Show("请输入数据库名！", "Waring", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            try
            {
                oSQL.AttachDB(DbName, "[" + physicaldir + "dbtest.mdf] [" + physicaldir + "dbtest_Log.ldf]");
            }
            catch
            {
                return;
            }
            finally
            {
                oSQL.DisConnect();
            }
        }

        /// <summary>
        /// Disposes the component container created in InitializeComponent before the base
        /// installer's own disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
        }
    }
}
