/*
 * Exercises SqlHelper against databases made by StandIn.NewDatabase, with a distinct database name
 * in each test so no test sees another's rows. The tests cover the ExecuteNonQuery overloads
 * (plain, with a transaction name, and with a procedure name plus a SqlParameter array),
 * ExecuteScalar, ExecuteDataSet, ExecuteReader on a caller's connection, ExecuteXmlReader, the
 * constructors that read from config or the registry, and DBErrorHint logging. SQL failures are
 * expected to surface as ArgumentException with the failing object's name in the message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using Cytenia.Data;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class SqlHelperTests
    {
        /// <summary>
        /// Two rows with ids 1 and 2; the first name is an N-prefixed Unicode literal, so it
        /// round-trips unchanged.
        /// </summary>
        private static SqlHelper Goods(string database)
        {
            SqlHelper h = StandIn.NewDatabase(database);
            h.ExecuteNonQuery("CREATE TABLE goods (id int, name nvarchar(50)); INSERT INTO goods VALUES (1, N'茶'), (2, 'tea')");
            return h;
        }

        [Fact]
        public void ExecuteNonQueryReturnsRowsChanged()
        {
            SqlHelper h = Goods("nonquery");
            Assert.Equal(2, h.ExecuteNonQuery("UPDATE goods SET name = 'x'"));
            // The second string is a transaction name. DELETE with id = 1 removes one of the two
            // rows, so 1 is returned.
            Assert.Equal(1, h.ExecuteNonQuery("DELETE FROM goods WHERE id = 1", "del"));
        }

        [Fact]
        public void ExecuteScalarReturnsFirstCell()
        {
            // COUNT(*) comes back as a boxed int, so it compares equal to the int 2.
            Assert.Equal(2, Goods("scalar").ExecuteScalar("SELECT COUNT(*) FROM goods"));
        }

        [Fact]
        public void ExecuteDataSetFillsNamedDataSet()
        {
            // The first argument becomes DataSetName. ORDER BY id puts the Unicode row first and
            // id 2 second.
            DataSet ds = Goods("dataset").ExecuteDataSet("shop", "SELECT id, name FROM goods ORDER BY id");
            Assert.Equal("shop", ds.DataSetName);
            Assert.Equal("茶", ds.Tables[0].Rows[0]["name"]);
            Assert.Equal(2, ds.Tables[0].Rows[1]["id"]);
        }

        [Fact]
        public void ExecuteReaderReadsOnCallersConnection()
        {
            SqlHelper h = Goods("reader");
            // The caller owns the connection. The using order disposes the reader before the
            // connection, and three Read calls check for exactly two rows.
            using (SqlConnection cn = new SqlConnection(h.ConnectionString))
            using (SqlDataReader r = h.ExecuteReader(cn, "SELECT name FROM goods ORDER BY id"))
            {
                Assert.True(r.Read());
                Assert.Equal("茶", r.GetString(0));
                Assert.True(r.Read());
                Assert.False(r.Read());
            }
        }

        // Far more XML than one packet holds, read after the helper has closed its connection.
        [Fact]
        public void ExecuteXmlReaderReadsToTheEnd()
        {
            SqlHelper h = StandIn.NewDatabase("xml");
            h.ExecuteNonQuery("CREATE TABLE big (id int, text nvarchar(100))");
            // 300 rows of about 40 characters each make the XML span many packets.
            for (int i = 0; i < 300; i++)
                h.ExecuteNonQuery("INSERT INTO big VALUES (" + i + ", 'a line of text that makes the rows long')");
            // Passing null and then a name runs the same read without and with a transaction.
            foreach (string transName in new string[] { null, "xmltran" })
            {
                XmlReader r = h.ExecuteXmlReader("SELECT id, text FROM big FOR XML RAW", transName);
                int rows = 0;
                // Only row elements are counted, and their id attributes must run 0 to 299 in
                // order.
                while (r.Read())
                    if (r.Name == "row")
                        Assert.Equal((rows++).ToString(), r.GetAttribute("id"));
                Assert.Equal(300, rows);
            }
        }

        [Fact]
        public void ConfigFileConstructorReadsNamedConnectionString()
        {
            // The test config must give uni_dbconnection exactly the string that
            // StandIn.Connection builds for master.
            Assert.Equal(StandIn.Connection("master"), new SqlHelper("uni_dbconnection").ConnectionString);
            Assert.Equal("master", new SqlHelper("uni_dbconnection").ExecuteScalar("SELECT name FROM sysdatabases WHERE name = 'master'"));
        }

        [Fact]
        public void RegistryConstructorReadsValueUnderLocalMachine()
        {
            // Creating a key under LocalMachine needs write rights to that hive. The constructor
            // takes the key path and then the value name.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CyteniaTests"))
                key.SetValue("conn", StandIn.Connection("master"));
            Assert.Equal(1, new SqlHelper(@"SOFTWARE\CyteniaTests", "conn").ExecuteScalar("SELECT 1"));
        }

        [Fact]
        public void SaveErrorHintCreatesLogTableThenAddsRows()
        {
            SqlHelper h = StandIn.NewDatabase("errorlog");
            // The first call finds no sys_cytenia_log table and must create it, and the second
            // call adds a row to it.
            DBErrorHint.SaveErrorHint("第一", h.ConnectionString, "SELECT 1");
            DBErrorHint.SaveErrorHint(null, h.ConnectionString, "SELECT 2");
            DataTable log = h.ExecuteDataSet("log", "SELECT logmessage, logsql, logdate FROM sys_cytenia_log ORDER BY id").Tables[0];
            Assert.Equal(2, log.Rows.Count);
            Assert.Equal("第一", log.Rows[0]["logmessage"]);
            // A null message is stored as an empty string, while the SQL text and a DateTime are
            // still recorded.
            Assert.Equal("", log.Rows[1]["logmessage"]);
            Assert.Equal("SELECT 2", log.Rows[1]["logsql"]);
            Assert.IsType<DateTime>(log.Rows[1]["logdate"]);
        }

        [Fact]
        public void StoredProcedureFillsOutputParameters()
        {
            SqlHelper h = StandIn.NewDatabase("procs");
            h.ExecuteNonQuery("CREATE PROCEDURE twice @n int, @total int OUTPUT, @note nvarchar(20) OUTPUT AS "
                + "SET @total = @n * 2 SET @note = coalesce(@note, 'was null')");
            SqlParameter total = new SqlParameter("@total", SqlDbType.Int);
            total.Direction = ParameterDirection.Output;
            SqlParameter note = new SqlParameter("@note", SqlDbType.NVarChar, 20);
            // No Value is set on this InputOutput parameter, and the procedure's coalesce then
            // writes 'was null'.
            note.Direction = ParameterDirection.InputOutput;
            SqlParameter[] ps = new SqlParameter[] { new SqlParameter("@n", 21), total, note };
            // With a SqlParameter array, the first string names the procedure. Output values are
            // copied back into the caller's parameter objects: 21 * 2 = 42.
            h.ExecuteNonQuery("twice", ps);
            Assert.Equal(42, total.Value);
            Assert.Equal("was null", note.Value);
            Exception e = Assert.Throws<ArgumentException>(() => h.ExecuteNonQuery("nosuch", new SqlParameter[0]));
            Assert.Contains("nosuch", e.Message);
        }

        [Fact]
        public void FailingCommandInNamedTransactionIsRolledBack()
        {
            SqlHelper h = Goods("rollback");
            Exception e = Assert.Throws<ArgumentException>(() =>
                h.ExecuteNonQuery("INSERT INTO goods VALUES (3, 'c') INSERT INTO missing VALUES (4)", "tran"));
            Assert.Contains("missing", e.Message);
            Assert.Equal(2, h.ExecuteScalar("SELECT COUNT(*) FROM goods"));
        }
    }
}
