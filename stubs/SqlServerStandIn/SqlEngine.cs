/*
 * Stand-in for SQL Server: runs the SQL of batches, sp_executesql calls and stored-procedure calls
 * on one in-memory SQLite database, one request at a time, and writes what SQLite gives back as
 * TDS result sets, row counts and errors, with the column types SQL Server would report.
 * SQLite has no procedures, so CREATE PROCEDURE keeps the body to run it when the procedure is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Unlike SQL Server, requests from all connections share one in-memory SQLite database and run
    /// one at a time under the lock on that connection. The SQL is handed to SQLite with only the N
    /// prefix of string literals removed, so T-SQL that SQLite does not understand fails here
    /// instead of running.
    /// </summary>
    public sealed class SqlEngine : IDisposable
    {
        static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+(?<name>[\w.\[\]]+).*?\bAS\b(?<body>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // A string literal is kept as it is; an N prefix in front of one is dropped for SQLite.
        static readonly Regex UnicodePrefix = new Regex(@"'[^']*'|(?<!\w)N(?=')", RegexOptions.IgnoreCase);

        readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
        readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SqlEngine()
        {
            connection.Open();
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        /// <summary>
        /// A batch is the UTF-16 text of the SQL from the given position on.
        /// </summary>
        public byte[] RunBatch(byte[] payload, int position)
        {
            string sql = Encoding.Unicode.GetString(payload, position, payload.Length - position);
            Match m = CreateProcedure.Match(sql);
            if (!m.Success)
                return Run(sql, new List<SqliteParameter>());
            lock (procedures)
                procedures[ProcedureName(m.Groups["name"].Value)] = m.Groups["body"].Value;
            var w = new TdsWriter();
            w.Done(0, 0, 0);
            return w.ToArray();
        }

        /// <summary>
        /// An RPC names sp_executesql by number 10, with the statement and its declarations as the
        /// first two parameters, or a stored procedure by name; the '@' parameters are bound.
        /// </summary>
        public byte[] RunRpc(byte[] payload, int position)
        {
            var r = new RpcReader(payload, position);
            int nameLength = r.UShort();
            string name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "") : r.Unicode(nameLength);
            r.UShort();
            var values = new List<(string Name, object Value)>();
            string? missing = null;
            while (!r.AtEnd)
            {
                string parameterName = r.Unicode(r.Byte());
                // Status bit 0x02 asks for the parameter's default: a null Value, never supplied.
                if ((r.Byte() & 0x02) != 0)
                    missing ??= parameterName;
                values.Add((parameterName, r.Value()));
            }
            if (missing != null)
                return Failure(new TdsWriter(), 8178, "The parameterized query expects the parameter '" + missing + "', which was not supplied.");

            string? sql;
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                sql = (string)values[0].Value;
                // The declarations in the second parameter are skipped, so the types declared
                // there neither check nor convert the values as SQL Server would.
                values = values.Skip(2).ToList();
            }
            else
            {
                lock (procedures)
                    procedures.TryGetValue(ProcedureName(name), out sql);
            }
            if (sql == null)
                return Failure(new TdsWriter(), 2812, "Could not find stored procedure '" + name + "'.");
            return Run(sql, values.Select(v => new SqliteParameter(v.Name, v.Value)).ToList());
        }

        static string ProcedureName(string name)
        {
            // The schema is dropped, so dbo.Report and [other].[Report] name the same procedure
            // here, unlike SQL Server.
            return name.Split('.').Last().Trim('[', ']');
        }

        byte[] Run(string sql, List<SqliteParameter> parameters)
        {
            var w = new TdsWriter();
            lock (connection)
            {
                try
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = UnicodePrefix.Replace(sql, m => m.Value.StartsWith("'") ? m.Value : "");
                        command.Parameters.AddRange(parameters);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                    w.Append(ResultSet(reader));
                            }
                            while (reader.NextResult());
                            int changed = reader.RecordsAffected;
                            if (changed >= 0)
                                w.Done(TdsWriter.DoneCount, 0xC3, changed);
                            else
                                w.Done(0, 0, 0);
                        }
                    }
                }
                catch (Exception e)
                {
                    Match missing = Regex.Match(e.Message, "no such table: ([^']+)");
                    if (missing.Success)
                        return Failure(w, 208, "Invalid object name '" + missing.Groups[1].Value + "'.");
                    // Other SQLite errors keep SQLite's message and take number 50000, not the
                    // number and text SQL Server would give.
                    return Failure(w, 50000, e.Message);
                }
            }
            return w.ToArray();
        }

        static byte[] Failure(TdsWriter w, int number, string message)
        {
            w.Error(number, message);
            w.Done(TdsWriter.DoneError, 0, 0);
            return w.ToArray();
        }

        /// <summary>
        /// One result set, rows buffered first so that columns with no declared type can be typed
        /// from their values: COLMETADATA, one ROW each, then DONE with the row count.
        /// </summary>
        TdsWriter ResultSet(SqliteDataReader reader)
        {
            DataTable schema = reader.GetSchemaTable();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }

            var w = new TdsWriter();
            var columns = new Column[reader.FieldCount];
            w.Byte(0x81);
            w.UShort(columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                string? declared = DeclaredType(schema.Rows[i]["BaseTableName"] as string, schema.Rows[i]["BaseColumnName"] as string);
                columns[i] = (declared != null ? Column.FromDeclared(declared) : null) ?? Column.FromValues(rows.Select(r => r[i]));
                w.Int(0);
                w.UShort(0x0009);
                columns[i].WriteTypeInfo(w);
                string name = reader.GetName(i);
                w.BVarChar(name.Length > 128 ? name.Substring(0, 128) : name);
            }
            foreach (object[] row in rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < columns.Length; i++)
                    columns[i].WriteValue(w, row[i]);
            }
            w.Done(TdsWriter.DoneMore | TdsWriter.DoneCount, 0xC1, rows.Count);
            return w;
        }

        /// <summary>
        /// The declared type of a table column as written in CREATE TABLE, with its precision and
        /// scale, or null for a column that does not come straight from a table.
        /// </summary>
        string? DeclaredType(string? table, string? column)
        {
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(column))
                return null;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT type FROM pragma_table_info(@table) WHERE name = @column";
                command.Parameters.AddWithValue("@table", table);
                command.Parameters.AddWithValue("@column", column);
                return command.ExecuteScalar() as string;
            }
        }

        /// <summary>
        /// The SQL Server type of one result column and the writing of its values.
        /// </summary>
        sealed class Column
        {
            enum Kind { Int, BigInt, Bit, Float, Decimal, DateTime, NVarChar }

            readonly Kind kind;
            readonly byte precision;
            readonly byte scale;

            Column(Kind kind, byte precision = 0, byte scale = 0)
            {
                this.kind = kind;
                this.precision = precision;
                this.scale = scale;
            }

            public static Column? FromDeclared(string declared)
            {
                string t = declared.ToUpperInvariant();
                if (t.Contains("BIGINT"))
                    return new Column(Kind.BigInt);
                if (t.Contains("INT"))
                    return new Column(Kind.Int);
                if (t.Contains("BIT"))
                    return new Column(Kind.Bit);
                // MONEY is reported as decimal(18,0) rather than as money, so its values are
                // rounded to whole units.
                if (t.Contains("DEC") || t.Contains("NUMERIC") || t.Contains("MONEY"))
                {
                    Match m = Regex.Match(t, @"\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\)");
                    return m.Success
                        ? new Column(Kind.Decimal, byte.Parse(m.Groups[1].Value), m.Groups[2].Success ? byte.Parse(m.Groups[2].Value) : (byte)0)
                        : new Column(Kind.Decimal, 18, 0);
                }
                if (t.Contains("FLOAT") || t.Contains("REAL") || t.Contains("DOUB"))
                    return new Column(Kind.Float);
                // DATE and TIME columns are reported as datetime, not as SQL Server's date and
                // time types.
                if (t.Contains("DATE") || t.Contains("TIME"))
                    return new Column(Kind.DateTime);
                if (t.Contains("CHAR") || t.Contains("TEXT"))
                    return new Column(Kind.NVarChar);
                return null;
            }

            public static Column FromValues(IEnumerable<object> values)
            {
                var list = values.Where(v => !(v is DBNull)).ToList();
                if (list.Any(v => !(v is long) && !(v is double)))
                    return new Column(Kind.NVarChar);
                if (list.Any(v => v is double))
                    return new Column(Kind.Float);
                if (list.Any(v => (long)v < int.MinValue || (long)v > int.MaxValue))
                    return new Column(Kind.BigInt);
                return new Column(Kind.Int);
            }

            int DecimalLength => precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;

            public void WriteTypeInfo(TdsWriter w)
            {
                switch (kind)
                {
                    case Kind.Int: w.Bytes(new byte[] { 0x26, 4 }); break;
                    case Kind.BigInt: w.Bytes(new byte[] { 0x26, 8 }); break;
                    case Kind.Bit: w.Bytes(new byte[] { 0x68, 1 }); break;
                    case Kind.Float: w.Bytes(new byte[] { 0x6D, 8 }); break;
                    case Kind.Decimal: w.Bytes(new byte[] { 0x6A, (byte)DecimalLength, precision, scale }); break;
                    case Kind.DateTime: w.Bytes(new byte[] { 0x6F, 8 }); break;
                    default:
                        // Every text column goes out as nvarchar(8000) with the one collation,
                        // whatever length it was declared with.
                        w.Byte(0xE7);
                        w.UShort(8000);
                        w.Bytes(TdsWriter.Collation);
                        break;
                }
            }

            /// <summary>
            /// SQLite keeps dates as text and decimals as text or real, so values are converted
            /// to the column's type here.
            /// </summary>
            public void WriteValue(TdsWriter w, object value)
            {
                if (value is DBNull)
                {
                    if (kind == Kind.NVarChar)
                        w.UShort(0xFFFF);
                    else
                        w.Byte(0);
                    return;
                }
                CultureInfo inv = CultureInfo.InvariantCulture;
                switch (kind)
                {
                    case Kind.Int:
                        w.Byte(4);
                        w.Int(Convert.ToInt32(value, inv));
                        break;
                    case Kind.BigInt:
                        w.Byte(8);
                        w.Long(Convert.ToInt64(value, inv));
                        break;
                    case Kind.Bit:
                        w.Byte(1);
                        w.Byte((byte)(Convert.ToInt64(value, inv) != 0 ? 1 : 0));
                        break;
                    case Kind.Float:
                        w.Byte(8);
                        w.Bytes(BitConverter.GetBytes(Convert.ToDouble(value, inv)));
                        break;
                    case Kind.Decimal:
                        decimal d = Math.Round(Convert.ToDecimal(value, inv), scale);
                        var magnitude = new BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, scale)).ToByteArray(isUnsigned: true);
                        w.Byte((byte)DecimalLength);
                        w.Byte((byte)(d < 0 ? 0 : 1));
                        w.Bytes(magnitude);
                        w.Bytes(new byte[DecimalLength - 1 - magnitude.Length]);
                        break;
                    case Kind.DateTime:
                        DateTime t = value is string s ? DateTime.Parse(s, inv) : Convert.ToDateTime(value, inv);
                        w.Byte(8);
                        w.Int((t.Date - new DateTime(1900, 1, 1)).Days);
                        w.Int((int)Math.Round(t.TimeOfDay.Ticks * 3 / 100000.0));
                        break;
                    default:
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, inv)!);
                        w.UShort(text.Length);
                        w.Bytes(text);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the parameters of an RPC: the fixed-length types as nullable types with a length
        /// byte, decimal with precision and scale, and nvarchar with its collation.
        /// </summary>
        sealed class RpcReader
        {
            readonly byte[] data;
            int position;

            public RpcReader(byte[] data, int position)
            {
                this.data = data;
                this.position = position;
            }

            public bool AtEnd => position >= data.Length;

            public byte Byte() => data[position++];

            public int UShort()
            {
                position += 2;
                return BitConverter.ToUInt16(data, position - 2);
            }

            public string Unicode(int chars)
            {
                position += chars * 2;
                return Encoding.Unicode.GetString(data, position - chars * 2, chars * 2);
            }

            byte[] Bytes(int count)
            {
                position += count;
                return data[(position - count)..position];
            }

            public object Value()
            {
                byte type = Byte();
                if (type == 0xE7)
                {
                    UShort();
                    Bytes(TdsWriter.Collation.Length);
                    int length = UShort();
                    return length == 0xFFFF ? DBNull.Value : Unicode(length / 2);
                }
                if (type == 0x6A || type == 0x6C)
                {
                    Byte();
                    Byte();
                    int scale = Byte();
                    int length = Byte();
                    if (length == 0)
                        return DBNull.Value;
                    bool positive = Byte() == 1;
                    decimal d = (decimal)new BigInteger(Bytes(length - 1), isUnsigned: true) / (decimal)Math.Pow(10, scale);
                    // Decimal parameters are bound as double, so digits past double precision are
                    // lost, where SQL Server keeps the exact value.
                    return (double)(positive ? d : -d);
                }
                Byte();
                int size = Byte();
                if (size == 0)
                    return DBNull.Value;
                byte[] b = Bytes(size);
                switch (type)
                {
                    case 0x26:
                        return size == 8 ? BitConverter.ToInt64(b) : size == 4 ? BitConverter.ToInt32(b) : size == 2 ? BitConverter.ToInt16(b) : b[0];
                    case 0x68:
                        return b[0] != 0;
                    case 0x6D:
                        return size == 8 ? BitConverter.ToDouble(b) : BitConverter.ToSingle(b);
                    case 0x6F:
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * 100000 / 3.0));
                    default:
                        // Other parameter types, such as varchar, varbinary or uniqueidentifier,
                        // are not bound as SQL Server would bind them; reading one throws.
                        throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by this stand-in.");
                }
            }
        }
    }
}
