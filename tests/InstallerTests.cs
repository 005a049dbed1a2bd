/*
 * Runs InstallUtil.Program.Main against ClassLibrary1.dll and checks what the install leaves
 * behind. It looks at the XML metabase file named by the IIS_METABASE variable, the connection
 * string in the site's web.config, the restored rows and the database files. Site builds each site
 * folder from a copy of web.config and a backup of a new database, Install passes one fixed set of
 * arguments, and SiteDatabase reads the connection back. The /server, /user and /pwd arguments
 * match the port and login that StandIn starts its server with.
 */
using System;
using System.IO;
using System.Xml;
using ClassLibrary1;
using Cytenia.Data;
using Xunit;

namespace Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// The installer assembly is the last argument to Main, and Site copies web.config from the
        /// same folder.
        /// </summary>
        private static readonly string Assembly = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClassLibrary1.dll");

        [Fact]
        public void UninstallWithoutSavedStateIsRefused()
        {
            // Uninstall is called with no saved state, so the test expects an ApplicationException
            // with exactly this message.
            ApplicationException e = Assert.Throws<ApplicationException>(() => new MyInstaller().Uninstall(null));
            Assert.Equal("未能卸载！", e.Message);
        }

        // A site folder as the setup leaves it: web.config, and data.bak holding the given rows.
        private static string Site(string source, string rows)
        {
            // A GUID keeps each site folder separate. The trailing "/" lets callers append file
            // names directly, as in dir + "web.config".
            string dir = Path.Combine(StandIn.Root, "site-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Path.GetDirectoryName(Assembly), "web.config"), dir + "web.config");
            SqlHelper h = StandIn.NewDatabase(source);
            h.ExecuteNonQuery("CREATE TABLE goods (name nvarchar(50)); INSERT INTO goods VALUES " + rows);
            // The backup is written into the site folder, and InstallAgainAndUninstall later
            // asserts that the installer removes data.bak.
            h.ExecuteNonQuery("BACKUP DATABASE [" + source + "] TO DISK = '" + dir + "data.bak'");
            return dir;
        }

        private static int Install(string site, string dbpath)
        {
            return InstallUtil.Program.Main(new string[] { "/targetdir=" + site, "/virdir=shop", "/dbname=shopdb",
                "/server=127.0.0.1,14331", "/user=sa", "/pwd=secret", "/iis=localhost", "/dbpath=" + dbpath, Assembly });
        }

        private static SqlHelper SiteDatabase(string site)
        {
            XmlDocument config = new XmlDocument();
            config.Load(site + "web.config");
            SqlHelper h = new SqlHelper();
            // The XPath selects the connectionString attribute of the add element whose name is
            // uni_dbconnection.
            h.ConnectionString = config.SelectSingleNode("//add[@name='uni_dbconnection']/@connectionString").Value;
            return h;
        }

        [Fact]
        public void InstallAgainAndUninstall()
        {
            string metabase = Path.Combine(StandIn.Root, "metabase.xml"), dbpath = Path.Combine(StandIn.Root, "db1");
            // The variable is set process-wide and points the installer at an XML file instead of
            // a live metabase.
            Environment.SetEnvironmentVariable("IIS_METABASE", metabase);
            // The two backups hold one and two rows. After the second install, a count of 2 shows
            // that shopdb now holds the second backup.
            string first = Site("source1", "('tea')"), second = Site("source2", "('tea'), ('coffee')");

            Assert.Equal(0, Install(first, dbpath));
            XmlDocument iis = new XmlDocument();
            iis.Load(metabase);
            XmlNode dir = iis.SelectSingleNode("/ROOT/IIsWebVirtualDir[@host='localhost'][@name='shop']");
            Assert.Equal(first, dir["Path"].InnerText);
            Assert.Equal("2", dir["AppIsolated"].InnerText);
            Assert.Equal("shop", dir["AppFriendlyName"].InnerText);
            Assert.Equal(StandIn.Connection("shopdb"), SiteDatabase(first).ConnectionString);
            Assert.Equal("tea", SiteDatabase(first).ExecuteScalar("SELECT name FROM goods"));
            Assert.True(File.Exists(Path.Combine(dbpath, "shopdb.mdf")));
            Assert.True(File.Exists(Path.Combine(dbpath, "shopdb.ldf")));
            Assert.False(File.Exists(first + "data.bak"));

            // The second install reuses virdir shop and dbname shopdb. The test expects the single
            // entry's Path to change to the second folder, with no second entry added.
            Assert.Equal(0, Install(second, dbpath));
            iis.Load(metabase);
            Assert.Equal(second, iis.SelectSingleNode("/ROOT/IIsWebVirtualDir[@name='shop']/Path").InnerText);
            Assert.Equal(1, iis.SelectNodes("/ROOT/IIsWebVirtualDir").Count);
            Assert.Equal(2, SiteDatabase(second).ExecuteScalar("SELECT COUNT(*) FROM goods"));

            // The first /u returns 0 and the second returns 1, so the first uninstall uses up the
            // state that uninstalling needs.
            Assert.Equal(0, InstallUtil.Program.Main(new string[] { "/u", Assembly }));
            Assert.Equal(1, InstallUtil.Program.Main(new string[] { "/u", Assembly }));
        }

        [Fact]
        public void DefaultPathPutsFilesInServerDataFolder()
        {
            Environment.SetEnvironmentVariable("IIS_METABASE", Path.Combine(StandIn.Root, "metabase.xml"));
            string site = Site("source3", "('milk')");
            // With this dbpath literal in place of a folder, the test expects shopdb.mdf under the
            // DATA folder of StandIn.Root.
            Assert.Equal(0, Install(site, "默认安装路径"));
            Assert.Equal("milk", SiteDatabase(site).ExecuteScalar("SELECT name FROM goods"));
            Assert.True(File.Exists(Path.Combine(StandIn.Root, "DATA/shopdb.mdf")));
        }
    }
}
