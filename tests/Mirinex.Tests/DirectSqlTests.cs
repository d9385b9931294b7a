/*
 * Runs DirectSql against a SQL Server reached through the connection string in StandIn.Cs and
 * checks its scalar, list and tuple reads, commands that return nothing, inline rendering of
 * parameters, static helpers and error logging. Most tests start from Table, which creates and
 * fills a table under a name that no other test uses. The server object in StandIn is created once
 * and kept, so tables stay between tests and a repeated name would fail on CREATE TABLE. Logging
 * checks put a capturing sink into the shared logger for the length of a using block.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Mirinex.Tests
{
    public class DirectSqlTests
    {
        /// <summary>
        /// The name is joined straight into the SQL, so it must be a plain identifier. Row 2 holds
        /// Price 2.50 and a NULL Big, which the conversion and tuple tests below rely on.
        /// </summary>
        static DirectSql Table(string name)
        {
            var sql = new DirectSql(StandIn.Cs);
            sql.NoResult("CREATE TABLE " + name + " (Id INT, Name NVARCHAR(50), Price DECIMAL(10,2), Big BIGINT)");
            sql.NoResult("INSERT INTO " + name + " VALUES (1, N'Ada', 5, 7), (2, N'Bob', 2.50, NULL)");
            return sql;
        }

        [Fact]
        public async Task GetValue_ReadsFirstCell()
        {
            var sql = Table("ValueT");
            Assert.Equal("Bob", sql.GetValue<string>("SELECT Name FROM ValueT WHERE Id = @Id", param: new[] { new SqlParameter("@Id", 2) }));
            Assert.Equal(2, await sql.GetValueAsync<int>("SELECT COUNT(*) FROM ValueT"));
        }

        [Fact]
        public async Task GetValue_DefaultsAndConversions()
        {
            var sql = Table("ConvertT");
            // No row has Id 99, so the empty result comes back as default(int), which is 0.
            Assert.Equal(0, sql.GetValue<int>("SELECT Id FROM ConvertT WHERE Id = 99"));
            Assert.Null(await sql.GetValueAsync<long?>("SELECT Big FROM ConvertT WHERE Id = 2"));
            // Price holds the decimal 5.00, yet int? yields 5, so a nullable target is converted
            // rather than unboxed.
            Assert.Equal(5, sql.GetValue<int?>("SELECT Price FROM ConvertT WHERE Id = 1"));
            // A non-nullable target is unboxed as it stands, so a bigint column can't be read as int.
            Assert.Throws<InvalidCastException>(() => sql.GetValue<int>("SELECT Big FROM ConvertT WHERE Id = 1"));
        }

        [Fact]
        public async Task GetList_ReadsEveryRow()
        {
            var sql = Table("ListT");
            Assert.Equal(new[] { "Ada", "Bob" }, sql.GetList<string>("SELECT Name FROM ListT ORDER BY Id"));
            Assert.Equal(new[] { 1, 2 }, await sql.GetListAsync<int>("SELECT Id FROM ListT ORDER BY Id"));

            sql.NoResult("CREATE PROCEDURE dbo.ListAbove @Min INT AS SELECT Id FROM ListT WHERE Id > @Min ORDER BY Id");
            // With @Min = 1, the procedure returns only Id 2.
            Assert.Equal(new[] { 2 }, sql.GetList<int>("dbo.ListAbove", CommandType.StoredProcedure, new[] { new SqlParameter("@Min", 1) }));
        }

        [Fact]
        public async Task GetList_MapsTuplesByPosition()
        {
            var sql = Table("TupleT");
            Assert.Equal(new[] { Tuple.Create(1, "Ada"), Tuple.Create(2, "Bob") }, sql.GetList<int, string>("SELECT Id, Name FROM TupleT ORDER BY Id"));
            // The trailing literal columns 5, 6 and 'x' fill out seven columns for the seven-type
            // overload. seven[1] is Bob's row, whose NULL Big maps to a null long?.
            var seven = (await sql.GetListAsync<int, string, decimal, long?, int, int, string>("SELECT Id, Name, Price, Big, 5, 6, 'x' FROM TupleT ORDER BY Id")).ToList();
            Assert.Equal(Tuple.Create(2, "Bob", 2.50m, (long?)null, 5, 6, "x"), seven[1]);
        }

        [Fact]
        public void GetList_FewerColumnsThanTypes_IsLoggedAndRethrown()
        {
            var sql = Table("ShortT");
            using (var log = new CapturedLog())
            {
                // Three types are read from two columns. With no parameters given, the single log
                // message ends at "Params:".
                Assert.ThrowsAny<Exception>(() => sql.GetList<int, string, int>("SELECT Id, Name FROM ShortT"));
                Assert.Equal("SQL error: SELECT Id, Name FROM ShortT Params:", Assert.Single(log.Events).RenderMessage());
            }
        }

        [Fact]
        public async Task NoResult_RunsCommands_OnThePerCallConnection()
        {
            // The constructor's connection string points nowhere, so each call must use its own.
            var sql = new DirectSql("Server=127.0.0.1,1;Connect Timeout=1;Encrypt=False");
            await sql.NoResultAsync("CREATE TABLE SideT (Id INT)", CommandType.Text, null, StandIn.Cs);
            sql.NoResult("INSERT INTO SideT VALUES (@Id)", CommandType.Text, new[] { new SqlParameter("@Id", 4) }, StandIn.Cs);
            // Passing a bare SqlParameter, with no connection string, uses the instance's own
            // string.
            await new DirectSql(StandIn.Cs).NoResultAsync("INSERT INTO SideT VALUES (@Id)", new SqlParameter("@Id", 5));
            new DirectSql(StandIn.Cs).NoResult("DELETE FROM SideT WHERE Id = @Id", new SqlParameter("@Id", 4));
            // The table holds 4 and 5, and 4 is then deleted, so only 5 is left. The parameterless
            // constructor works when cnnString is given.
            Assert.Equal(new[] { 5 }, new DirectSql().GetList<int>("SELECT Id FROM SideT", cnnString: StandIn.Cs));
        }

        [Fact]
        public void GetRawSql_WritesValuesInline()
        {
            var sql = new DirectSql(StandIn.Cs);
            // Finnish writes times with dots and decimals with a comma; the SQL must not.
            using (new InCulture("fi-FI"))
            {
                // Worked rendering: the quote in O'Brien is doubled and N-prefixed; true becomes
                // 1; the DateTime is written as yyyy-MM-ddTHH:mm:ss; a null value becomes null;
                // 2.5m keeps its dot under fi-FI; the Guid and the Variant string are written as
                // N'' text, and $0 stays as written.
                string raw = sql.GetRawSql("SELECT * FROM T WHERE Name=@Name AND Id=@Id AND Ids=@IdList AND On=@On AND At=@At AND Gone=@Gone AND Price=@Price AND Key=@Key AND Tag=@Tag",
                    new SqlParameter("@Name", "O'Brien"), new SqlParameter("@Id", 5), new SqlParameter("@IdList", "1,2"),
                    new SqlParameter("@On", true), new SqlParameter("@At", new DateTime(2026, 3, 4, 5, 6, 7)), new SqlParameter("@Gone", null),
                    new SqlParameter("@Price", 2.5m), new SqlParameter("@Key", new Guid("0f8fad5b-d9cb-469f-a165-70867728950e")), new SqlParameter("@Tag", SqlDbType.Variant) { Value = "it's $0" });
                Assert.Equal("SELECT * FROM T WHERE Name=N'O''Brien' AND Id=5 AND Ids=N'1,2' AND On=1 AND At='2026-03-04T05:06:07' AND Gone=null AND Price=2.5 AND Key=N'0f8fad5b-d9cb-469f-a165-70867728950e' AND Tag=N'it''s $0'", raw);
            }
            // These names carry no @ yet still match @Off and @x, and false renders as 0.
            var pars = new[] { new SqlParameter("Off", false), new SqlParameter("x", 7) };
            Assert.Equal("SELECT 0 WHERE x=7", sql.GetRawSqlQuery(CommandType.Text, "SELECT @Off WHERE x=@x", pars));
            // Rendering leaves the parameters free for a command that runs them.
            Assert.Equal(7, sql.GetValue<int>("SELECT @x", param: pars));
        }

        [Fact]
        public void Helpers_TableNullAndCommandText()
        {
            string html = DirectSql.ListResultToHtmlTable(new[] { Tuple.Create(1, "Ada"), Tuple.Create(2, "<b>Bob</b>") });
            // Each tuple becomes a row and each item a cell, with the cell text HTML-encoded.
            // Removing \r keeps the check independent of the platform's newline.
            Assert.Equal("<table>\n<tr>\n<td>1</td>\n<td>Ada</td>\n</tr>\n<tr>\n<td>2</td>\n<td>&lt;b&gt;Bob&lt;/b&gt;</td>\n</tr>\n</table>\n", html.Replace("\r", ""));

            // null! only silences the nullable warning, and 0 is not treated as null.
            Assert.True(DirectSql.IsNull(DBNull.Value) && DirectSql.IsNull(null!) && !DirectSql.IsNull(0));
            // The two-argument form returns the fallback when the first value is DBNull and the
            // first value otherwise.
            Assert.Equal(0, DirectSql.IsNull(DBNull.Value, 0));
            Assert.Equal("a", DirectSql.IsNull("a", "b"));

            var command = new SqlCommand("SELECT @Id", new SqlConnection(StandIn.Cs));
            command.Parameters.AddWithValue("@Id", 5);
            string text = DirectSql.SqlCommandToString(command);
            Assert.Contains("connString:" + StandIn.Cs, text);
            Assert.Contains("command:SELECT @Id", text);
            Assert.Contains("command type:Text", text);
            // Each parameter is listed indented by three spaces as name<type>:value.
            Assert.Contains("   @Id<Int32>:5", text);
        }

        [Fact]
        public async Task FailingCommand_IsLoggedByBothLayersAndRethrown()
        {
            var sql = new DirectSql(StandIn.Cs);
            using (var log = new CapturedLog())
            {
                // @Name is not used by the query but is still passed, so it shows in the logged
                // parameter list.
                var e = Assert.Throws<SqlException>(() => sql.GetList<int>("SELECT Id FROM Missing WHERE Id = @Id", param: new[] { new SqlParameter("@Id", 5), new SqlParameter("@Name", "Bob") }));
                Assert.Equal("Invalid object name 'Missing'.", e.Message);
                // Two events are logged: first the full command dump in the SqlCommandToString
                // format, then the one-line summary. Both carry the same exception that reaches
                // the caller.
                Assert.Equal(2, log.Events.Count);
                Assert.Contains("command:SELECT Id FROM Missing WHERE Id = @Id", log.Events[0].RenderMessage());
                Assert.Equal("SQL error: SELECT Id FROM Missing WHERE Id = @Id Params:@Id=5;@Name=Bob", log.Events[1].RenderMessage());
                Assert.All(log.Events, ev => Assert.Same(e, ev.Exception));
            }
            // The async path rethrows as well.
            await Assert.ThrowsAsync<SqlException>(() => sql.NoResultAsync("DELETE FROM Missing"));
        }
    }
}
