// The SQL Server replacement for this project (SQL Server can't be had here; the T-SQL is run on SQLite):
// SQLite functions for the T-SQL that SQLite has no equal of (string '+', NEWID, RIGHT, CAST to BIT/DECIMAL/DATETIME, OBJECT_ID's name).
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace SqlServer
{
    internal static class Functions
    {
        private static readonly object Gate = new object();
        private static bool registered;

        public static void Register()
        {
            lock (Gate)
            {
                if (registered) return;
                SqliteFunction.RegisterFunction(typeof(AddFunction));
                SqliteFunction.RegisterFunction(typeof(NewIdFunction));
                SqliteFunction.RegisterFunction(typeof(RightFunction));
                SqliteFunction.RegisterFunction(typeof(BitFunction));
                SqliteFunction.RegisterFunction(typeof(DecimalFunction));
                SqliteFunction.RegisterFunction(typeof(DateTimeFunction));
                SqliteFunction.RegisterFunction(typeof(ObjectNameFunction));
                registered = true;
            }
        }

        private static bool IsNull(object value)
        {
            return value == null || value is DBNull;
        }

        private static string Text(object value)
        {
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// a + b: concatenation when either value is text, else addition
        /// </summary>
        [SqliteFunction(Name = "tsql_add", Arguments = 2, FuncType = FunctionType.Scalar)]
        private sealed class AddFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                object a = args[0];
                object b = args[1];
                if (IsNull(a) || IsNull(b)) return null;
                // When either side is text, this stub concatenates, so 1 + '2' gives '12'; SQL
                // Server converts the text to the number's type by type precedence and gives 3.
                if (a is string || b is string || a is byte[] || b is byte[]) return Text(a) + Text(b);
                if (a is long && b is long) return (long)a + (long)b;
                return Convert.ToDouble(a, CultureInfo.InvariantCulture) + Convert.ToDouble(b, CultureInfo.InvariantCulture);
            }
        }

        [SqliteFunction(Name = "tsql_newid", Arguments = 0, FuncType = FunctionType.Scalar)]
        private sealed class NewIdFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // NEWID here gives an uppercase text string, not a uniqueidentifier as in SQL
                // Server, so its values compare and sort as text.
                return Guid.NewGuid().ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// RIGHT(s, n)
        /// </summary>
        [SqliteFunction(Name = "tsql_right", Arguments = 2, FuncType = FunctionType.Scalar)]
        private sealed class RightFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (IsNull(args[0]) || IsNull(args[1])) return null;
                string text = Text(args[0]);
                long count = Convert.ToInt64(args[1], CultureInfo.InvariantCulture);
                // A negative count gives an empty string here; SQL Server's RIGHT raises an
                // invalid length error for it.
                if (count <= 0) return "";
                return count >= text.Length ? text : text.Substring(text.Length - (int)count);
            }
        }

        /// <summary>
        /// CAST(x AS BIT)
        /// </summary>
        [SqliteFunction(Name = "tsql_bit", Arguments = 1, FuncType = FunctionType.Scalar)]
        private sealed class BitFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return IsNull(args[0]) ? null : SqlType.Of(SqlKind.Bit).ToStorage(args[0]);
            }
        }

        /// <summary>
        /// CAST(x AS DECIMAL(p, scale)): rounded half away from zero as SQL Server does
        /// </summary>
        [SqliteFunction(Name = "tsql_decimal", Arguments = 2, FuncType = FunctionType.Scalar)]
        private sealed class DecimalFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return IsNull(args[0]) ? null : SqlType.Decimal(38, Convert.ToInt32(args[1], CultureInfo.InvariantCulture)).ToStorage(args[0]);
            }
        }

        /// <summary>
        /// CAST(x AS DATETIME) (date only: CAST(x AS DATE)) as text 'yyyy-MM-dd HH:mm:ss.fff'
        /// </summary>
        [SqliteFunction(Name = "tsql_datetime", Arguments = 2, FuncType = FunctionType.Scalar)]
        private sealed class DateTimeFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (IsNull(args[0])) return null;
                bool dateOnly = Convert.ToInt64(args[1], CultureInfo.InvariantCulture) != 0;
                return SqlType.Of(dateOnly ? SqlKind.Date : SqlKind.DateTime).ToStorage(Text(args[0]));
            }
        }

        /// <summary>
        /// The table name in OBJECT_ID's argument: 'dbo.[t]' is t
        /// </summary>
        [SqliteFunction(Name = "tsql_objname", Arguments = 1, FuncType = FunctionType.Scalar)]
        private sealed class ObjectNameFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (IsNull(args[0])) return null;
                string name = Text(args[0]).Trim();
                int dot = name.LastIndexOf('.');
                if (dot >= 0 && !name.EndsWith("]", StringComparison.Ordinal)) name = name.Substring(dot + 1);
                else if (name.EndsWith("]", StringComparison.Ordinal) && name.LastIndexOf('[') >= 0) name = name.Substring(name.LastIndexOf('[') + 1, name.Length - name.LastIndexOf('[') - 2);
                return name;
            }
        }
    }
}
