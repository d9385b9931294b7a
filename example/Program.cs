/*
 * Uses the library as a caller would: takes a connection string as its first argument, creates a
 * table, inserts rows with parameters, reads them back as a count, as tuples and as an HTML table,
 * shows one command as literal SQL and reads the rows again through DbConnect.ExecuteReader.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using Mirinex;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var sql = new DirectSql(args[0]);
            sql.NoResult("CREATE TABLE Person (Id INT, Name NVARCHAR(50))");
            foreach (var (id, name) in new[] { (1, "Ada"), (2, "Brian"), (3, "O'Brien") })
                sql.NoResult("INSERT INTO Person (Id, Name) VALUES (@Id, @Name)", new SqlParameter("@Id", id), new SqlParameter("@Name", name));

            Console.WriteLine("Count: " + sql.GetValue<int>("SELECT COUNT(*) FROM Person"));
            var people = sql.GetList<int, string>("SELECT Id, Name FROM Person ORDER BY Id");
            Console.Write(DirectSql.ListResultToHtmlTable(people));
            Console.WriteLine(sql.GetRawSql("SELECT Name FROM Person WHERE Id = @Id AND Name = @Name", new SqlParameter("@Id", 3), new SqlParameter("@Name", "O'Brien")));

            using (var db = new DbConnect())
            using (SqlDataReader reader = db.ExecuteReader(args[0], CommandType.Text, "SELECT Id, Name FROM Person ORDER BY Id", Array.Empty<SqlParameter>()))
            {
                while (reader.Read())
                    Console.WriteLine(reader.GetInt32(0) + ": " + reader.GetString(1));
            }
        }
    }
}
