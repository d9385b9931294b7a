/*
 * Checks DbConnect against the database at StandIn.Cs: the reader, scalar, non-query and dataset
 * calls in their synchronous and asynchronous forms, how date and null parameters are sent, the
 * logging and rethrowing of a failed command, and that the connection a call opens ends up closed.
 * Most tests work on their own table, created and filled through Table. Several also read
 * DbConnect's private connection by reflection to check its state.
 */
using System;
using System.Data;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Mirinex.Tests
{
    public class DbConnectTests
    {
        /// <summary>
        /// An empty parameter list for the commands that take none.
        /// </summary>
        static readonly SqlParameter[] None = new SqlParameter[0];

        /// <summary>
        /// Creates the named table with rows 1 'Ada', 2 NULL and 3 'Cy' and returns the DbConnect
        /// that did it; distinct names keep the tests from colliding when they share a database.
        /// </summary>
        static DbConnect Table(string name)
        {
            var db = new DbConnect();
            db.ExecuteNonQuery(StandIn.Cs, CommandType.Text, "CREATE TABLE " + name + " (Id INT, Name NVARCHAR(50))", None);
            db.ExecuteNonQuery(StandIn.Cs, CommandType.Text, "INSERT INTO " + name + " VALUES (1, 'Ada'), (2, NULL), (3, 'Cy')", None);
            return db;
        }

        // The connection the last call prepared, which Dispose releases.
        static SqlConnection Connection(DbConnect db)
        {
            // If the private field conn is renamed, GetField gives null and this line throws
            // NullReferenceException.
            return (SqlConnection)typeof(DbConnect).GetField("conn", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(db)!;
        }

        [Fact]
        public async Task ExecuteReader_ReadsAllRows_ThenClosesWithTheReader()
        {
            using (var db = Table("ReaderT"))
            {
                // Both paths run on the same DbConnect, so the second call must work after the
                // first one's connection was closed.
                foreach (bool async in new[] { false, true })
                {
                    const string query = "SELECT Id FROM ReaderT ORDER BY Id";
                    SqlDataReader reader = async ? await db.ExecuteReaderAsync(StandIn.Cs, CommandType.Text, query, None) : db.ExecuteReader(StandIn.Cs, CommandType.Text, query, None);
                    int sum = 0;
                    while (reader.Read())
                        sum += reader.GetInt32(0);
                    // Ids 1 + 2 + 3.
                    Assert.Equal(6, sum);
                    reader.Close();
                    // Closing the reader alone must close the connection DbConnect opened for it.
                    Assert.Equal(ConnectionState.Closed, Connection(db).State);
                }
            }
        }

        [Fact]
        public async Task ExecuteScalar_GivesFirstCell_NullOrDBNull()
        {
            var db = Table("ScalarT");
            Assert.Equal("Ada", db.ExecuteScalar(StandIn.Cs, CommandType.Text, "SELECT Name FROM ScalarT WHERE Id = @Id", new[] { new SqlParameter("@Id", 1) }));
            // No row gives null, while a row whose Name is NULL gives DBNull.Value.
            Assert.Null(await db.ExecuteScalarAsync(StandIn.Cs, CommandType.Text, "SELECT Name FROM ScalarT WHERE Id = 9", None));
            Assert.Same(DBNull.Value, db.ExecuteScalar(StandIn.Cs, CommandType.Text, "SELECT Name FROM ScalarT WHERE Id = 2", None));
        }

        [Fact]
        public async Task ExecuteNonQuery_ChangesStand()
        {
            var db = Table("ChangeT");
            db.ExecuteNonQuery(StandIn.Cs, CommandType.Text, "UPDATE ChangeT SET Name = @Name WHERE Id = 1", new[] { new SqlParameter("@Name", "Al") });
            await db.ExecuteNonQueryAsync(StandIn.Cs, CommandType.Text, "DELETE FROM ChangeT WHERE Id > 1", None);
            // After the delete only row 1 is left, and COUNT(*) comes back as a boxed int, which
            // equals 1.
            Assert.Equal("Al", db.ExecuteScalar(StandIn.Cs, CommandType.Text, "SELECT Name FROM ChangeT", None));
            Assert.Equal(1, db.ExecuteScalar(StandIn.Cs, CommandType.Text, "SELECT COUNT(*) FROM ChangeT", None));
        }

        [Fact]
        public async Task ExecuteDataset_HasOneTablePerResultSet()
        {
            var db = Table("SetT");
            const string batch = "SELECT Id, Name FROM SetT ORDER BY Id; SELECT COUNT(*) FROM SetT";
            foreach (DataSet ds in new[] { db.ExecuteDataset(StandIn.Cs, CommandType.Text, batch, None), await db.ExecuteDatasetAsync(StandIn.Cs, CommandType.Text, batch, None) })
            {
                Assert.Equal("result", ds.DataSetName);
                // Result sets become tables in order, named Table and Table1, inside a DataSet
                // named result.
                Assert.Equal(new[] { "Table", "Table1" }, new[] { ds.Tables[0].TableName, ds.Tables[1].TableName });
                Assert.Equal(3, ds.Tables[0].Rows.Count);
                Assert.Equal("Cy", ds.Tables[0].Rows[2]["Name"]);
                Assert.Equal(3, ds.Tables[1].Rows[0][0]);
            }
        }

        [Fact]
        public void Parameters_DatesGoAsText_NullGoesAsSqlNull()
        {
            var db = new DbConnect();
            db.ExecuteNonQuery(StandIn.Cs, CommandType.Text, "CREATE TABLE DateT (At DATETIME, OnDay DATE, Note NVARCHAR(10))", None);
            var at = new SqlParameter("@At", new DateTime(2026, 3, 4, 5, 6, 7, 890));
            var onDay = new SqlParameter("@OnDay", new DateOnly(2026, 12, 18));
            // The Thai culture counts years in the Buddhist calendar; the text sent must not.
            using (new InCulture("th-TH"))
            {
                // SqlClient would send a null Value as a parameter with no value at all; the NULL
                // read back below shows DbConnect sent it as SQL NULL.
                db.ExecuteNonQuery(StandIn.Cs, CommandType.Text, "INSERT INTO DateT VALUES (@At, @OnDay, @Note)", new[] { at, onDay, new SqlParameter("@Note", null) });
            }
            // ISO 8601 with the T, which the server reads the same under any date format.
            Assert.Equal(new object[] { "2026-03-04T05:06:07.890", "2026-12-18T00:00:00" }, new[] { at.Value, onDay.Value });
            DataRow row = db.ExecuteDataset(StandIn.Cs, CommandType.Text, "SELECT At, OnDay, Note FROM DateT", None).Tables[0].Rows[0];
            Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7, 890), row["At"]);
            // The DATE column comes back as a DateTime at midnight.
            Assert.Equal(new DateTime(2026, 12, 18), row["OnDay"]);
            Assert.Same(DBNull.Value, row["Note"]);
        }

        [Fact]
        public async Task FailingCommand_IsLoggedAndRethrown_ConnectionClosed()
        {
            var db = new DbConnect();
            using (var log = new CapturedLog())
            {
                var e = await Assert.ThrowsAsync<SqlException>(() => db.ExecuteReaderAsync(StandIn.Cs, CommandType.Text, "SELECT * FROM Nowhere", None));
                // The connection is closed even though the command failed.
                Assert.Equal(ConnectionState.Closed, Connection(db).State);
                // The one logged event carries the same exception, and its message holds
                // 'command:' followed by the command text.
                Assert.Same(e, Assert.Single(log.Events).Exception);
                Assert.Contains("command:SELECT * FROM Nowhere", log.Events[0].RenderMessage());
            }
            // The synchronous dataset call rethrows as well, here with no log being captured.
            Assert.Throws<SqlException>(() => db.ExecuteDataset(StandIn.Cs, CommandType.Text, "SELECT * FROM Nowhere", None));
        }

        [Fact]
        public void Dispose_ReleasesTheLastConnection()
        {
            // Disposing a DbConnect that never ran a command must not throw.
            new DbConnect().Dispose();
            var db = Table("DisposeT");
            SqlDataReader reader = db.ExecuteReader(StandIn.Cs, CommandType.Text, "SELECT Id FROM DisposeT", None);
            // Disposing DbConnect closes both the reader it handed out and the connection behind
            // it.
            db.Dispose();
            Assert.True(reader.IsClosed);
            Assert.Equal(ConnectionState.Closed, Connection(db).State);
        }
    }
}
