/*
 * The logger DbConnect writes its failures to. Root is the one shared instance; Error hands the
 * message and the exception on, at error level, to the static Serilog logger DirectSql._logger,
 * so both classes log to the same place. While that logger is null nothing is written.
 */
using System;

namespace Mirinex.Log
{
    public class Logger
    {
        public static Logger Root { get; } = new Logger();

        public void Error(string message, Exception e)
        {
            DirectSql._logger?.Error(e, message);
        }
    }
}
