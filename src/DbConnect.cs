/*
 * Runs SQL Server commands against a connection string passed on each call, with blocking and
 * awaitable forms for readers, scalar values, non-queries and data sets. Every public method calls
 * PrepareCommand, which builds a new SqlConnection, stores it in the conn field and attaches
 * normalised parameters. The method then opens the connection and executes the command. On failure
 * it logs the command together with the exception and rethrows, and in finally it closes the
 * connection unless it is already closed. The reader methods close it only on failure: on success
 * it stays open for the reader and closes with it. Dispose acts only on the connection conn holds
 * last, since each call replaces it.
 */
using System;
using System.Runtime.ExceptionServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using System.Data;
using System.Globalization;
using Mirinex.Log;

namespace Mirinex
{
    public class DbConnect : IDisposable
    {
        #region async
        public async Task<SqlDataReader> ExecuteReaderAsync(string connName, CommandType typ, string text, SqlParameter[] pars)
        {
            // The first argument goes straight to SqlConnection as a connection string; no
            // configuration lookup happens on the way.
            SqlCommand _comm = this.PrepareCommand(connName, typ, text, pars);
            try
            {
                await _comm.Connection.OpenAsync();
                // The connection stays open for the reader and closes when the caller closes it.
                return await _comm.ExecuteReaderAsync(CommandBehavior.CloseConnection);
            }
            catch (Exception e)
            {
                // Logging before the rethrow pairs the exception with the text form of the failing
                // command, and throw without an operand keeps the original stack trace for the
                // caller.
                Log.Logger.Root.Error(DirectSql.SqlCommandToString(_comm), e);
                // Only a failure closes the connection here; the state check skips closing when
                // OpenAsync itself failed and the connection never opened.
                if (_comm.Connection.State != ConnectionState.Closed)
                    await _comm.Connection.CloseAsync();
                throw;
            }

        }
        #endregion

        #region sync
        public SqlDataReader ExecuteReader(string connName, CommandType typ, string text, SqlParameter[] pars)
        {
            SqlCommand c = this.PrepareCommand(connName, typ, text, pars);
            try
            {
                c.Connection.Open();
                return c.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception e)
            {
                Log.Logger.Root.Error(DirectSql.SqlCommandToString(c), e);
                if (c.Connection.State != ConnectionState.Closed)
                    c.Connection.Close();
                throw;
            }
        }
        #endregion


        public object ExecuteScalar(string connName, CommandType typ, string text, SqlParameter[] pars)
        {
            SqlCommand c = this.PrepareCommand(connName, typ, text, pars);
            try
            {
                c.Connection.Open();
                // ExecuteScalar gives null when no row comes back and DBNull.Value when the first
                // cell is SQL NULL, so callers must handle both.
                return c.ExecuteScalar();
            }
            catch (Exception e)
            {
                Log.Logger.Root.Error(DirectSql.SqlCommandToString(c), e);
                throw;
            }
            finally
            {
                if (c.Connection.State != ConnectionState.Closed)
                    c.Connection.Close();
            }
        }

        public async Task<object> ExecuteScalarAsync(string connName, CommandType typ, string text, SqlParameter[] pars)
        {
            SqlCommand _comm = this.PrepareCommand(connName, typ, text, pars);
            try
            {
                await _comm.Connection.OpenAsync();
                return await _comm.ExecuteScalarAsync();
            }
            catch (Exception e)
            {
                Log.Logger.Root.Error(DirectSql.SqlCommandToString(_comm), e);
                throw;
            }
            finally
            {
                if (_comm.Connection.State != ConnectionState.Closed)
                    await _comm.Connection.CloseAsync();
            }
        }

        /// <summary>
        /// The rows-affected count returned by ExecuteNonQuery is dropped, so callers cannot see
        /// how many rows changed.
        /// </summary>
        public void ExecuteNonQuery(string connName, CommandType typ, string text, SqlParameter[] pars)
        {
            SqlCommand c = this.PrepareCommand(connName, typ, text, pars);
            try
            {
                c.Connection.Open();
                c.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Log.Logger.Root.Error(DirectSql.SqlCommandToString(c), e);
                throw;
            }
            finally
            {
                if (c.Connection.State != ConnectionState.Closed)
                    c.Connection.Close();
            }
        }

        public async Task ExecuteNonQueryAsync(string connName, CommandType typ, string text, SqlParameter[] pars)
        {
            SqlCommand _comm = this.PrepareCommand(connName, typ, text, pars);
            try
            {
                await _comm.Connection.OpenAsync();
                await _comm.ExecuteNonQueryAsync();
            }
            catch (Exception e)
            {
                Log.Logger.Root.Error(DirectSql.SqlCommandToString(_comm), e);
                throw;
            }
            finally
            {
                if (_comm.Connection.State != ConnectionState.Closed)
                    await _comm.Connection.CloseAsync();
            }
        }

        public DataSet ExecuteDataset(string connName, CommandType typ, string text, SqlParameter[] pars)
        {
            SqlCommand c = this.PrepareCommand(connName, typ, text, pars);
            // Fill adds one DataTable per result set, named Table, Table1 and so on, inside this
            // set named "result".
            DataSet ds = new DataSet("result");

            try
            {
                c.Connection.Open();
                // The adapter leaves a connection it did not open itself still open after Fill,
                // which is why the finally block closes it.
                SqlDataAdapter da = new SqlDataAdapter(c);
                da.Fill(ds);
            }
            catch (Exception e)
            {
                Log.Logger.Root.Error(DirectSql.SqlCommandToString(c), e);
                throw;
            }
            finally
            {
                if (c.Connection.State != ConnectionState.Closed)
                    c.Connection.Close();
            }

            return ds;
        }


        public async Task<DataSet> ExecuteDatasetAsync(string connName, CommandType typ, string text, SqlParameter[] pars)
        {
            SqlCommand _comm = this.PrepareCommand(connName, typ, text, pars);
            DataSet _ds = new DataSet("result");
            try
            {
                await _comm.Connection.OpenAsync();
                SqlDataAdapter _da = new SqlDataAdapter(_comm);
                _da.Fill(_ds);
            }
            catch (Exception e)
            {
                Log.Logger.Root.Error(DirectSql.SqlCommandToString(_comm), e);
                throw;
            }
            finally
            {
                if (_comm.Connection.State != ConnectionState.Closed)
                    await _comm.Connection.CloseAsync();
            }
            // The set is returned only after finally has closed the connection, and only if Fill
            // did not throw.
            return _ds;
        }

        public void Dispose() //IDisposable
        {
            // Nothing has been prepared yet, so there is no connection to release.
            if (conn == null) return;
            if (conn.State != ConnectionState.Closed)
                conn.Close();

            conn.Dispose();
        }
        
        /// <summary>
        /// Only the connection from the latest PrepareCommand call is kept here; earlier ones are
        /// no longer referenced by this object.
        /// </summary>
        SqlConnection conn = null;
        private SqlCommand PrepareCommand(string connStr, CommandType typ, string text, SqlParameter[] pars)
        {
            conn = new SqlConnection(connStr);
            SqlCommand com = new SqlCommand();
            // The timeout is in seconds, so a command may run up to two minutes before SqlClient
            // aborts it.
            com.CommandTimeout = 120;
            com.CommandText = text;
            com.CommandType = typ;
            com.Connection = conn;
            AttachParameters(com, pars);

            return com;
        }
        private void AttachParameters(SqlCommand comm, SqlParameter[] pars)
        {
            if (comm == null) throw new ArgumentNullException("command");
            // A null array means the command is sent with no parameters at all.
            if (pars == null) return;
            foreach (SqlParameter par in pars)
            {
                // SqlClient treats a null Value as a parameter that was never supplied, so it is
                // swapped for DBNull.Value to send SQL NULL. This test also runs before the type
                // checks, so those see DBNull.Value and leave it alone.
                if (par.Value == null)
                    par.Value = DBNull.Value;

                // Dates and times are sent as text, with four-digit years and, for DateTime,
                // milliseconds; the server then converts that text to the parameter's declared
                // type. The text is ISO 8601 in the invariant culture, so neither the process
                // culture nor the session's date format changes the date that is read. The
                // caller's parameter objects are changed in place.
                if (par.Value is DateOnly)
                    par.Value = ((DateOnly)par.Value).ToString("yyyy-MM-dd'T00:00:00'", CultureInfo.InvariantCulture);
                if (par.Value is DateTime)
                    par.Value = ((DateTime)par.Value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);

                // A SqlParameter can belong to only one collection, so passing the same parameter
                // objects to a second call raises an exception.
                comm.Parameters.Add(par);
            }
        }

        public delegate object ReadItemHandler(SqlDataReader read);

    }
}
