/*
 * Stand-in for SQL Server: writes the TDS tokens of a reply (little-endian), from the column
 * metadata and rows of a result set to DONE and ERROR.
 */
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    public sealed class TdsWriter
    {
        // Latin1_General_CI_AS, announced at login and given with every nvarchar column.
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public const ushort DoneMore = 0x01;
        public const ushort DoneError = 0x02;
        public const ushort DoneCount = 0x10;

        readonly MemoryStream buffer = new MemoryStream();

        public void Byte(byte value) => buffer.WriteByte(value);
        public void Bytes(byte[] value) => buffer.Write(value);
        public void UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));
        public void Int(int value) => Bytes(BitConverter.GetBytes(value));
        public void Long(long value) => Bytes(BitConverter.GetBytes(value));

        /// <summary>Text preceded by its length in characters as one byte.</summary>
        public void BVarChar(string text)
        {
            Byte((byte)text.Length);
            Bytes(Encoding.Unicode.GetBytes(text));
        }

        public void Done(ushort status, ushort curCmd, long count)
        {
            Byte(0xFD);
            UShort(status);
            UShort(curCmd);
            Long(count);
        }

        /// <summary>
        /// An ERROR token of class 16, which the client throws as SqlException with this number
        /// and message. The final DONE with its error bit is written by the caller.
        /// </summary>
        public void Error(int number, string message)
        {
            var body = new TdsWriter();
            body.Int(number);
            body.Byte(1);
            body.Byte(16);
            body.UShort(message.Length);
            body.Bytes(Encoding.Unicode.GetBytes(message));
            body.BVarChar("stand-in");
            body.BVarChar("");
            body.Int(1);
            Token(0xAA, body);
        }

        /// <summary>A token whose body is preceded by its length in bytes as USHORT.</summary>
        public void Token(byte token, TdsWriter body)
        {
            Byte(token);
            UShort((int)body.buffer.Length);
            body.buffer.WriteTo(buffer);
        }

        public void Append(TdsWriter other) => other.buffer.WriteTo(buffer);

        public byte[] ToArray() => buffer.ToArray();
    }
}
