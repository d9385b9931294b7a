/*
 * Runs SQL Server text or stored-procedure commands through DbConnect and turns the first result
 * table into single values, lists, or tuples of up to seven columns. Every public query overload
 * feeds one private GetList or GetListAsync, which executes the command, maps each DataRow through
 * a GetRowValues function that picks columns by position, and on any failure logs the SQL and its
 * parameters through the shared static _logger before rethrowing. The per-call connection string
 * wins, and the one given to the constructor is the fallback. GetRawSqlQuery, AttachParameters and
 * ParameterValueForSQL together render a command as literal SQL, while IsNull,
 * ListResultToHtmlTable and SqlCommandToString are standalone helpers.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Mirinex;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Mirinex
{
    public class DirectSql
    {
        /// <summary>
        /// Shared by every instance because it is static; while it is null, failures are rethrown
        /// without being logged.
        /// </summary>
        public static ILogger? _logger;
  
        /// <summary>
        /// A null connection string is accepted, so every call on such an instance must then pass
        /// its own cnnString.
        /// </summary>
        public DirectSql(string? connectionString = null)
        {
            DefaultCnnStr = connectionString!;
        }

        public string DefaultCnnStr { get; private set; }


        /// <summary>
        /// Reads column 0 of the first row of the first result table; an empty result gives
        /// default(T), for example 0 for int or null for string.
        /// </summary>
        public T GetValue<T>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            var data=GetList<T>(GetRowValues<T>,sql,type,param,cnnString);
            var obj=data.FirstOrDefault();
            return obj!;
        }
        /// <summary>
        /// Same rule as GetValue: zero rows, or a NULL in the first cell, gives default(T).
        /// </summary>
        public async Task<T> GetValueAsync<T>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            var data = await GetListAsync<T>(GetRowValues<T>, sql, type, param, cnnString);
            var obj = data.FirstOrDefault();
            if (obj == null) return default(T)!;
            return obj;
        }

        /// <summary>
        /// Emits one row per item and one cell per public property found by reflection, so a
        /// Tuple&lt;int,string&gt; item yields two cells from Item1 and Item2. An empty sequence
        /// gives just the opening and closing table tags. Values are written with their ToString
        /// form, HTML-encoded.
        /// </summary>
        public static string ListResultToHtmlTable<T>(IEnumerable<T> data)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
            sb.AppendLine("<table>");
            foreach (var item in data)
            {
                sb.AppendLine("<tr>");
                // GetType is taken per item, so the cells follow each item's runtime type rather
                // than T.
                foreach (var pi in item!.GetType().GetProperties())
                {
                    sb.AppendLine($"<td>{System.Net.WebUtility.HtmlEncode(pi.GetValue(item)?.ToString())}</td>");
                }
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
            return sb.ToString();
        }
        /// <summary>
        /// Get simple result list of  T type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <param name="type"></param>
        /// <param name="param"></param>
        /// <param name="cnnString"></param>
        /// <returns></returns>
        public IEnumerable<T> GetList<T>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetList<T>(GetRowValues<T>, sql, type, param, cnnString);
        }

        public Task<IEnumerable<T>> GetListAsync<T>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetListAsync<T>(GetRowValues<T>, sql, type, param, cnnString);
        }
        /// <summary>
        /// return list of tuple<T1,T2> where T1 type is on 1st position in result set, T2 o nsexond position in result set
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="sql"></param>
        /// <param name="type"></param>
        /// <param name="param"></param>
        /// <param name="cnnString"></param>
        public IEnumerable<Tuple<T1, T2>> GetList<T1, T2>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetList(GetRowValues<T1, T2>, sql, type, param, cnnString);
        }

        public Task<IEnumerable<Tuple<T1, T2>>> GetListAsync<T1, T2>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetListAsync(GetRowValues<T1, T2>, sql, type, param, cnnString);
        }
        public IEnumerable<Tuple<T1, T2, T3>> GetList<T1, T2, T3>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetList(GetRowValues<T1, T2, T3>, sql, type, param, cnnString);
        }

        public Task<IEnumerable<Tuple<T1, T2, T3>>> GetListAsync<T1, T2, T3>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetListAsync(GetRowValues<T1, T2, T3>, sql, type, param, cnnString);
        }


        public IEnumerable<Tuple<T1, T2, T3, T4>> GetList<T1, T2, T3, T4>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetList(GetRowValues<T1, T2, T3, T4>, sql, type, param, cnnString);
        }

        public Task<IEnumerable<Tuple<T1, T2, T3, T4>>> GetListAsync<T1, T2, T3, T4>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetListAsync(GetRowValues<T1, T2, T3, T4>, sql, type, param, cnnString);
        }

        public IEnumerable<Tuple<T1, T2, T3, T4, T5>> GetList<T1, T2, T3, T4, T5>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetList(GetRowValues<T1, T2, T3, T4, T5>, sql, type, param, cnnString);
        }

        public Task<IEnumerable<Tuple<T1, T2, T3, T4, T5>>> GetListAsync<T1, T2, T3, T4, T5>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetListAsync(GetRowValues<T1, T2, T3, T4, T5>, sql, type, param, cnnString);
        }

        public IEnumerable<Tuple<T1, T2, T3, T4, T5, T6>> GetList<T1, T2, T3, T4, T5, T6>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetList(GetRowValues<T1, T2, T3, T4, T5, T6>, sql, type, param, cnnString);
        }

        public Task<IEnumerable<Tuple<T1, T2, T3, T4, T5, T6>>> GetListAsync<T1, T2, T3, T4, T5, T6>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetListAsync(GetRowValues<T1, T2, T3, T4, T5, T6>, sql, type, param, cnnString);
        }

        public IEnumerable<Tuple<T1, T2, T3, T4, T5, T6, T7>> GetList<T1, T2, T3, T4, T5, T6, T7>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetList(GetRowValues<T1, T2, T3, T4, T5, T6, T7>, sql, type, param, cnnString);
        }

        public Task<IEnumerable<Tuple<T1, T2, T3, T4, T5, T6, T7>>> GetListAsync<T1, T2, T3, T4, T5, T6, T7>(string sql, CommandType type = CommandType.Text, SqlParameter[]? param = null, string? cnnString = null)
        {
            return GetListAsync(GetRowValues<T1, T2, T3, T4, T5, T6, T7>, sql, type, param, cnnString);
        }

        /// <summary>
        /// Shared synchronous core of all GetList overloads. Only Tables[0] is read, so any further
        /// result sets a batch or procedure returns are ignored. The whole list is built before
        /// returning, so callers get a filled list and not a lazy query.
        /// </summary>
        IEnumerable<T> GetList<T>(Func<DataRow, T> fillFnc, string sql, CommandType type, SqlParameter[]? param, string? cnnString)
        {
            using (var p = new DbConnect())
            {
                var res = new List<T>();
                try
                {
                    // A per-call cnnString takes priority over DefaultCnnStr.
                    var ds = p.ExecuteDataset(cnnString ?? DefaultCnnStr, type, sql, param);

                    // If the command returns no result set at all, indexing Tables[0] throws, and
                    // that exception passes through the logging catch below.
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        res.Add(fillFnc(dr));
                    }
                    return res;
                }
                catch (Exception e)
                {
                    // Parameters are logged as name=value pairs joined by semicolons, for example
                    // "@Id=5;@Name=Bob".
                    string paramStr = "";
                    if (param != null)
                        paramStr = string.Join(";", param.Select(s => $"{s.ParameterName}={s.Value}"));
                    _logger?.Error(e, "SQL error: " + sql + " Params:" + paramStr);
                    // Rethrowing with a bare throw keeps the original stack trace, so callers
                    // still see the database exception after it has been logged.
                    throw;
                }
            }
        }

        /// <summary>
        /// Async twin of the core GetList. Execution is awaited inside the using block, so the
        /// DbConnect instance is disposed only after the data set has arrived and been mapped.
        /// </summary>
        async Task<IEnumerable<T>> GetListAsync<T>(Func<DataRow, T> fillFnc, string sql, CommandType type, SqlParameter[]? param, string? cnnString)
        {
            using (var p = new DbConnect())
            {
                var res = new List<T>();
                try
                {
                    var ds = await p.ExecuteDatasetAsync(cnnString ?? DefaultCnnStr, type, sql, param);

                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        res.Add(fillFnc(dr));
                    }
                    return res;
                }
                catch (Exception e)
                {
                    string paramStr = "";
                    if (param != null)
                        paramStr = string.Join(";", param.Select(s => $"{s.ParameterName}={s.Value}"));
                    _logger?.Error(e, "SQL error: " + sql + " Params:" + paramStr);
                    throw;
                }
            }
        }

        /// <summary>
        /// Single-column mapper used by GetValue and GetList&lt;T&gt;. Only column 0 is read, and
        /// any extra columns in the row are ignored.
        /// </summary>
        static T1 GetRowValues<T1>(DataRow dr)
        {
            return GetRowValue<T1>(dr, 0);
        }

        /// <summary>
        /// Tuple mappers read columns strictly by position: T1 from column 0, T2 from column 1, and
        /// so on. The SELECT column order must therefore match the type argument order, and a row
        /// with fewer columns than type arguments throws on the missing index.
        /// </summary>
        static Tuple<T1, T2> GetRowValues<T1, T2>(DataRow dr)
        {
            return Tuple.Create<T1, T2>(
                    GetRowValue<T1>(dr, 0),
                    GetRowValue<T2>(dr, 1)
                );
        }

        static Tuple<T1, T2, T3> GetRowValues<T1, T2, T3>(DataRow dr)
        {
            return Tuple.Create<T1, T2, T3>(
                    GetRowValue<T1>(dr, 0),
                    GetRowValue<T2>(dr, 1),
                    GetRowValue<T3>(dr, 2)
                );
        }

        static Tuple<T1, T2, T3, T4> GetRowValues<T1, T2, T3, T4>(DataRow dr)
        {
            return Tuple.Create<T1, T2, T3, T4>(
                    GetRowValue<T1>(dr, 0),
                    GetRowValue<T2>(dr, 1),
                    GetRowValue<T3>(dr, 2),
                    GetRowValue<T4>(dr, 3)
                );
        }

        static Tuple<T1, T2, T3, T4, T5> GetRowValues<T1, T2, T3, T4, T5>(DataRow dr)
        {
            return Tuple.Create<T1, T2, T3, T4, T5>(
                    GetRowValue<T1>(dr, 0),
                    GetRowValue<T2>(dr, 1),
                    GetRowValue<T3>(dr, 2),
                    GetRowValue<T4>(dr, 3),
                    GetRowValue<T5>(dr, 4)
                );
        }

        static Tuple<T1, T2, T3, T4, T5, T6> GetRowValues<T1, T2, T3, T4, T5, T6>(DataRow dr)
        {
            return Tuple.Create<T1, T2, T3, T4, T5, T6>(
                    GetRowValue<T1>(dr, 0),
                    GetRowValue<T2>(dr, 1),
                    GetRowValue<T3>(dr, 2),
                    GetRowValue<T4>(dr, 3),
                    GetRowValue<T5>(dr, 4),
                    GetRowValue<T6>(dr, 5)
                );
        }

        static Tuple<T1, T2, T3, T4, T5, T6, T7> GetRowValues<T1, T2, T3, T4, T5, T6, T7>(DataRow dr)
        {
            return Tuple.Create<T1, T2, T3, T4, T5, T6, T7>(
                    GetRowValue<T1>(dr, 0),
                    GetRowValue<T2>(dr, 1),
                    GetRowValue<T3>(dr, 2),
                    GetRowValue<T4>(dr, 3),
                    GetRowValue<T5>(dr, 4),
                    GetRowValue<T6>(dr, 5),
                    GetRowValue<T7>(dr, 6)
                );
        }

        /// <summary>
        /// Converts one cell to T. A NULL (DBNull) cell always becomes default(T), so a
        /// non-nullable int gets 0 and a string gets null.
        /// </summary>
        static T GetRowValue<T>(DataRow dr, int index)
        {
            var val = dr[index];
            bool isNull = val is DBNull || val == null;
            // Non-null only when T is a Nullable<> such as int?, in which case tType is the inner
            // int.
            var tType = Nullable.GetUnderlyingType(typeof(T));
            // For nullable targets the value goes through Convert.ChangeType, so a decimal 5 read
            // as int? becomes 5. Values that cannot convert, such as a non-numeric string, throw.
            if (tType != null)
            {
                if (isNull)
                    return default(T)!;
                else
                    return (T)Convert.ChangeType(dr[index], tType);
            }
            else
            {
                // For other targets the boxed value is cast directly. For value types this is an
                // unbox, so T must match the column's runtime type exactly: a bigint column read
                // as int throws InvalidCastException.
                if (isNull)
                    return default(T)!;
                else
                    return (T)dr[index];
            }
        }

        /// <summary>
        /// Shortcut for text commands on the default connection. Calling it with no parameters
        /// passes an empty array rather than null.
        /// </summary>
        public void NoResult(string sql, params SqlParameter[]? param)
        {
            NoResult(sql, CommandType.Text, param, null);
        }

        public async Task NoResultAsync(string sql, params SqlParameter[]? param)
        {
            await NoResultAsync(sql, CommandType.Text, param, null);
        }

        /// <summary>
        /// Runs a command for its side effects only; any row counts or results are discarded.
        /// Failures are logged with the SQL and parameters and then rethrown.
        /// </summary>
        public void NoResult(string sql, CommandType type, SqlParameter[]? param = null, string? cnnString = null)
        {
            using (var p = new DbConnect())
            {
                try
                {
                    p.ExecuteNonQuery(cnnString ?? DefaultCnnStr, type, sql, param);
                }
                catch (Exception e)
                {
                    string paramStr = "";
                    if(param != null)
                        paramStr = string.Join(";", param.Select(s => $"{s.ParameterName}={s.Value}"));
                    _logger?.Error(e, "SQL error: " + sql + " Params:" + paramStr);
                    throw;
                }

            }


        }

        /// <summary>
        /// Async twin of NoResult. Awaiting inside the using block keeps the DbConnect instance
        /// alive until the command has finished.
        /// </summary>
        public async Task NoResultAsync(string sql, CommandType type, SqlParameter[]? param = null, string? cnnString = null)
        {
            using (var p = new DbConnect())
            {
                try
                {
                    await p.ExecuteNonQueryAsync(cnnString ?? DefaultCnnStr, type, sql, param);
                }
                catch (Exception e)
                {
                    string paramStr = "";
                    if (param != null)
                        paramStr = string.Join(";", param.Select(s => $"{s.ParameterName}={s.Value}"));
                    _logger?.Error(e, "SQL error: " + sql + " Params:" + paramStr);
                    throw;
                }
            }
        }

        /// <summary>
        /// Renders a text command with each parameter value written inline, for logging or pasting
        /// into a query tool.
        /// </summary>
        public string GetRawSql(string text, params SqlParameter[]? pars)
        {
            return GetRawSqlQuery(CommandType.Text, text, pars);
        }

        /// <summary>
        /// Nothing is executed and the connection is never opened; the SqlCommand only collects the
        /// parameters. The result is text that can be read or run by hand.
        /// </summary>
        public string GetRawSqlQuery(CommandType typ, string text, SqlParameter[]? pars, string? connString = null)
        {
            SqlConnection con = new SqlConnection(connString ?? DefaultCnnStr);
            SqlCommand c = new SqlCommand();
            c.CommandTimeout = 120;

            c.CommandText = text;
            c.CommandType = typ;
            c.Connection = con;
            // Attaching first means null values have already been turned into DBNull, which
            // ParameterValueForSQL then renders as null.
            AttachParameters(c, pars);
            string rawsql = c.CommandText;
            foreach (SqlParameter a in c.Parameters)
            {
                // The trailing word boundary stops @Id from also matching inside @IdList, and
                // matching ignores case. Each parameter's text is escaped before use as a pattern.
                // For example, "WHERE Id=@Id" with Id=5 on an Int parameter becomes "WHERE Id=5".
                // A $ in the value is doubled so that it stays a $ and not a substitution.
                rawsql = Regex.Replace(rawsql, Regex.Escape("@" + a.ParameterName.TrimStart('@')) + "\\b", ParameterValueForSQL(a).Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            // Releases the caller's parameters, so a command can run them afterwards.
            c.Parameters.Clear();
            return rawsql;
        }

        /// <summary>
        /// Adds the caller's own SqlParameter objects, not copies. A SqlParameter can belong to
        /// only one command's collection at a time, so an array already attached to another live
        /// command can't be reused here.
        /// </summary>
        void AttachParameters(SqlCommand comm, SqlParameter[]? pars)
        {
            if (comm == null)
                throw new ArgumentNullException("command");
            if (pars == null)
                return;
            foreach (SqlParameter sp in pars)
            {
                // Changes the caller's parameter in place, replacing a null Value with
                // DBNull.Value.
                if (sp.Value == null)
                    sp.Value = DBNull.Value;
                comm.Parameters.Add(sp);
            }
        }

        /// <summary>
        /// Turns one parameter value into a SQL literal chosen by SqlDbType. A null or DBNull value
        /// always yields the bare word null, whatever the type.
        /// </summary>
        private static string ParameterValueForSQL(SqlParameter sp)
        {
            string tmp = "";

            if (IsNull(sp.Value))
                return "null";
            else
                switch (sp.SqlDbType)
                {
                    // Text-like types, and Time, become N-prefixed quoted literals with embedded
                    // quotes doubled, so O'Brien becomes N'O''Brien'.
                    case SqlDbType.Char:
                    case SqlDbType.NChar:
                    case SqlDbType.NText:
                    case SqlDbType.NVarChar:
                    case SqlDbType.Text:
                    case SqlDbType.VarChar:
                    case SqlDbType.Xml:
                    case SqlDbType.Time:
                        tmp = "N'" + sp.Value.ToString()!.Replace("'", "''") + "'";
                        break;
                    case SqlDbType.Date:
                    case SqlDbType.DateTime:
                    case SqlDbType.DateTime2:
                        // The value must be a boxed DateTime here, or the cast throws. It is
                        // formatted with the pattern shown, in the invariant culture and with the
                        // ISO 8601 T that the server reads the same under any date format, and
                        // then quoted.
                        tmp = "'" + ((DateTime)sp.Value).ToString("yyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).Replace("'", "''") + "'";
                        break;
                    case SqlDbType.Bit:
                        // Bit values are written as 1 for true and 0 for false. The cast requires
                        // a boxed bool.
                        tmp = (bool)sp.Value ? "1" : "0";
                        break;
                    default:
                        // Text or a Guid, as a variant or unique identifier holds, is quoted like
                        // the text types; anything else, such as a number, is written bare in the
                        // invariant culture.
                        tmp = sp.Value is string || sp.Value is Guid ? "N'" + sp.Value.ToString()!.Replace("'", "''") + "'" : Convert.ToString(sp.Value, CultureInfo.InvariantCulture)!;
                        break;
                }

            return tmp;
        }

        /// <summary>
        /// Returns def when obj is null or DBNull.Value, and obj itself otherwise, so
        /// IsNull(DBNull.Value, 0) gives 0.
        /// </summary>
        public static object IsNull(object obj, object def)
        {
            if (obj == null)
                return def;
            if (object.ReferenceEquals(obj,DBNull.Value))
                return def;
            return obj;
        }

        /// <summary>
        /// DBNull is detected by reference against the single DBNull.Value instance.
        /// </summary>
        public static bool IsNull(object obj)
        {
            if (obj == null)
                return true;
            if (object.ReferenceEquals(obj, DBNull.Value))
                return true;
            return false;
        }

        /// <summary>
        /// Builds a multi-line text dump of any IDbCommand, listing the connection string, the
        /// command text, the command type and each parameter. A null command gives an empty string.
        /// </summary>
        public static string SqlCommandToString(IDbCommand comm)
        {
            if (comm == null)
                return string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
            if (comm.Connection != null)
                sb.AppendLine("connString:"+comm.Connection.ConnectionString);
            if (comm.CommandText != null)
                sb.AppendLine("command:" + comm.CommandText);
            sb.AppendLine("command type:" + comm.CommandType);
            if (comm.Parameters != null)
                if (comm.Parameters.Count > 0)
                {
                    sb.AppendLine("Parameters:");
                    foreach (IDbDataParameter par in comm.Parameters)
                    {
                        // Each parameter is written as an indented line in the form
                        // name<DbType>:value.
                        sb.AppendFormat("   {0}<{1}>:{2}\n",par.ParameterName, par.DbType, par.Value);
                    }

                }
            return sb.ToString();
        }     
    }
}
