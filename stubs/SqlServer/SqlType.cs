// The SQL Server replacement for this project (SQL Server can't be had here; the T-SQL is run on SQLite):
// the SQL Server data types that result columns, variables and parameters take, and the conversions between
// SQLite's stored values (long, double, string), .NET values and those types.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServer
{
    internal enum SqlKind
    {
        String,
        Guid,
        Bit,
        TinyInt,
        SmallInt,
        Int,
        BigInt,
        Decimal,
        Float,
        Date,
        DateTime
    }

    internal sealed class SqlType
    {
        private static readonly Regex TypePattern = new Regex(@"^\s*\[?([A-Za-z_]+)\]?\s*(?:\(\s*([^,\)]*?)\s*(?:,\s*([^\)]*?)\s*)?\))?", RegexOptions.Compiled);
        private static readonly string[] DateFormats = new string[]
        {
            "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd",
            "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd"
        };

        public readonly SqlKind Kind;
        public readonly int Precision;
        public readonly int Scale;
        public readonly int Length;

        public SqlType(SqlKind kind, int precision, int scale, int length)
        {
            Kind = kind;
            Precision = precision;
            Scale = scale;
            Length = length;
        }

        public static SqlType Of(SqlKind kind)
        {
            return new SqlType(kind, 0, 0, 0);
        }

        public static SqlType Decimal(int precision, int scale)
        {
            // Precision and scale above 38 are clamped to 38 in this stub, and a scale larger than
            // the precision is not checked, whereas SQL Server rejects such a declaration with an
            // error.
            return new SqlType(SqlKind.Decimal, Math.Min(precision, 38), Math.Min(scale, 38), 0);
        }

        public static SqlType String(int length)
        {
            return new SqlType(SqlKind.String, 0, 0, length);
        }

        public bool IsNumeric
        {
            get { return Kind >= SqlKind.Bit && Kind <= SqlKind.Float; }
        }

        public bool IsInteger
        {
            get { return Kind >= SqlKind.Bit && Kind <= SqlKind.BigInt; }
        }

        /// <summary>
        /// A type from its T-SQL name ("VARCHAR(20)", "DECIMAL(18,2)", "INT"...); null when empty or unknown.
        /// Length of a character type: 0 when not given, -1 for MAX. A decimal's scale of -1: not known.
        /// </summary>
        public static SqlType Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            Match match = TypePattern.Match(text);
            if (!match.Success) return null;
            string name = match.Groups[1].Value.ToUpperInvariant();
            string first = match.Groups[2].Value;
            string second = match.Groups[3].Value;
            switch (name)
            {
                case "INT":
                case "INTEGER":
                    return Of(SqlKind.Int);
                case "BIGINT":
                    return Of(SqlKind.BigInt);
                case "SMALLINT":
                    return Of(SqlKind.SmallInt);
                case "TINYINT":
                    return Of(SqlKind.TinyInt);
                case "BIT":
                    return Of(SqlKind.Bit);
                case "DECIMAL":
                case "NUMERIC":
                case "DEC":
                    return Decimal(first.Length == 0 ? 18 : int.Parse(first, CultureInfo.InvariantCulture), second.Length == 0 ? 0 : int.Parse(second, CultureInfo.InvariantCulture));
                case "MONEY":
                    return Decimal(19, 4);
                case "SMALLMONEY":
                    return Decimal(10, 4);
                case "FLOAT":
                case "REAL":
                case "DOUBLE":
                    // REAL becomes the same double-precision Float as FLOAT here, while SQL
                    // Server's REAL is float(24), a 4-byte single-precision value.
                    return Of(SqlKind.Float);
                case "CHAR":
                case "VARCHAR":
                case "NCHAR":
                case "NVARCHAR":
                case "TEXT":
                case "NTEXT":
                case "SYSNAME":
                    if (first.Equals("MAX", StringComparison.OrdinalIgnoreCase)) return String(-1);
                    // A character type given without a length gets 0, which means no truncation.
                    // SQL Server instead uses a length of 1 in declarations and 30 in CAST or
                    // CONVERT.
                    return String(first.Length == 0 ? (name.EndsWith("TEXT") ? -1 : 0) : int.Parse(first, CultureInfo.InvariantCulture));
                case "DATETIME":
                case "SMALLDATETIME":
                case "DATETIME2":
                    // SMALLDATETIME and DATETIME2 share one kind here, and values are written to
                    // milliseconds. SQL Server rounds smalldatetime to the minute and keeps
                    // datetime2 to 100 nanoseconds.
                    return Of(SqlKind.DateTime);
                case "DATE":
                    return Of(SqlKind.Date);
                case "UNIQUEIDENTIFIER":
                    return Of(SqlKind.Guid);
            }
            // An unknown type name gives null here, whereas SQL Server rejects the statement
            // because it cannot find the data type.
            return null;
        }

        public static SqlType FromDbType(DbType dbType)
        {
            switch (dbType)
            {
                case DbType.Boolean:
                    return Of(SqlKind.Bit);
                case DbType.Byte:
                case DbType.SByte:
                    return Of(SqlKind.TinyInt);
                case DbType.Int16:
                    return Of(SqlKind.SmallInt);
                case DbType.Int32:
                case DbType.UInt16:
                    return Of(SqlKind.Int);
                case DbType.Int64:
                case DbType.UInt32:
                case DbType.UInt64:
                    return Of(SqlKind.BigInt);
                case DbType.Decimal:
                case DbType.Currency:
                case DbType.VarNumeric:
                    return Decimal(38, -1);
                case DbType.Double:
                case DbType.Single:
                    return Of(SqlKind.Float);
                case DbType.Date:
                    return Of(SqlKind.Date);
                case DbType.DateTime:
                case DbType.DateTime2:
                case DbType.DateTimeOffset:
                    return Of(SqlKind.DateTime);
                case DbType.Guid:
                    return Of(SqlKind.Guid);
            }
            return String(-1);
        }

        public static SqlType FromClr(object value)
        {
            if (value == null || value is DBNull) return String(-1);
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Boolean: return Of(SqlKind.Bit);
                case TypeCode.Byte: return Of(SqlKind.TinyInt);
                case TypeCode.Int16: return Of(SqlKind.SmallInt);
                case TypeCode.Int32: return Of(SqlKind.Int);
                case TypeCode.Int64: return Of(SqlKind.BigInt);
                case TypeCode.Decimal: return Decimal(38, -1);
                case TypeCode.Single:
                case TypeCode.Double: return Of(SqlKind.Float);
                case TypeCode.DateTime: return Of(SqlKind.DateTime);
            }
            return value is Guid ? Of(SqlKind.Guid) : String(-1);
        }

        /// <summary>
        /// The type of a column of which nothing but the values is known: all integers give int (bigint when too big),
        /// any real decimal, any text a string.
        /// </summary>
        public static SqlType FromValues(List<object[]> rows, int column)
        {
            bool hasReal = false;
            bool hasBig = false;
            bool hasInteger = false;
            foreach (object[] row in rows)
            {
                object value = row[column];
                if (value == null) continue;
                if (value is long)
                {
                    long number = (long)value;
                    hasInteger = true;
                    if (number > int.MaxValue || number < int.MinValue) hasBig = true;
                }
                else if (value is double)
                {
                    hasReal = true;
                }
                else
                {
                    return String(-1);
                }
            }
            if (hasReal) return Decimal(38, -1);
            if (hasBig) return Of(SqlKind.BigInt);
            return hasInteger ? Of(SqlKind.Int) : String(-1);
        }

        public Type ClrType
        {
            get
            {
                switch (Kind)
                {
                    case SqlKind.Guid: return typeof(Guid);
                    case SqlKind.Bit: return typeof(bool);
                    case SqlKind.TinyInt: return typeof(byte);
                    case SqlKind.SmallInt: return typeof(short);
                    case SqlKind.Int: return typeof(int);
                    case SqlKind.BigInt: return typeof(long);
                    case SqlKind.Decimal: return typeof(decimal);
                    case SqlKind.Float: return typeof(double);
                    case SqlKind.Date:
                    case SqlKind.DateTime: return typeof(DateTime);
                }
                return typeof(string);
            }
        }

        /// <summary>
        /// The T-SQL name of the type for a CREATE TABLE
        /// </summary>
        public string DdlName
        {
            get
            {
                switch (Kind)
                {
                    case SqlKind.Guid: return "UNIQUEIDENTIFIER";
                    case SqlKind.Bit: return "BIT";
                    case SqlKind.TinyInt: return "TINYINT";
                    case SqlKind.SmallInt: return "SMALLINT";
                    case SqlKind.Int: return "INT";
                    case SqlKind.BigInt: return "BIGINT";
                    // a scale of -1 (not known: values are kept as they are) is written DECIMAL(38,-1), which SQLite takes as a type name
                    case SqlKind.Decimal: return string.Format(CultureInfo.InvariantCulture, "DECIMAL({0},{1})", Precision, Scale);
                    case SqlKind.Float: return "FLOAT";
                    case SqlKind.Date: return "DATE";
                    case SqlKind.DateTime: return "DATETIME";
                }
                return Length > 0 ? "VARCHAR(" + Length.ToString(CultureInfo.InvariantCulture) + ")" : "VARCHAR";
            }
        }

        /// <summary>
        /// The precision and scale of a number of this type as a decimal (int is decimal(10,0)...)
        /// </summary>
        private SqlType AsDecimal()
        {
            switch (Kind)
            {
                case SqlKind.Bit: return Decimal(1, 0);
                case SqlKind.TinyInt: return Decimal(3, 0);
                case SqlKind.SmallInt: return Decimal(5, 0);
                case SqlKind.Int: return Decimal(10, 0);
                case SqlKind.BigInt: return Decimal(19, 0);
            }
            return this;
        }

        /// <summary>
        /// The type of a CASE, COALESCE...: the one of highest precedence, as SQL Server does
        /// </summary>
        public static SqlType Combine(SqlType a, SqlType b)
        {
            if (a == null) return b;
            if (b == null) return a;
            if (a.Kind == SqlKind.Decimal || b.Kind == SqlKind.Decimal)
            {
                if (a.Kind == SqlKind.Float || b.Kind == SqlKind.Float || a.Kind == SqlKind.DateTime || b.Kind == SqlKind.DateTime) return a.Kind > b.Kind ? a : b;
                if (!a.IsNumeric || !b.IsNumeric) return a.Kind == SqlKind.Decimal ? a : b;
                SqlType x = a.AsDecimal();
                SqlType y = b.AsDecimal();
                if (x.Scale < 0 || y.Scale < 0) return Decimal(38, -1);
                int scale = Math.Max(x.Scale, y.Scale);
                return Decimal(Math.Max(x.Precision - x.Scale, y.Precision - y.Scale) + scale, scale);
            }
            if (a.Kind == SqlKind.String && b.Kind == SqlKind.String)
            {
                return String(a.Length < 0 || b.Length < 0 ? -1 : Math.Max(a.Length, b.Length));
            }
            return a.Kind >= b.Kind ? a : b;
        }

        /// <summary>
        /// The type of a + b, a * b...: string concatenation when both are strings, else the numeric rules of SQL Server
        /// </summary>
        public static SqlType Arithmetic(string op, SqlType a, SqlType b)
        {
            if (a == null || b == null) return null;
            if (a.Kind == SqlKind.String && b.Kind == SqlKind.String) return String(a.Length <= 0 || b.Length <= 0 ? -1 : a.Length + b.Length);
            if (a.Kind == SqlKind.String) return b;
            if (b.Kind == SqlKind.String) return a;
            if (a.Kind == SqlKind.DateTime || b.Kind == SqlKind.DateTime) return Of(SqlKind.DateTime);
            if (!a.IsNumeric || !b.IsNumeric) return null;
            if (a.Kind == SqlKind.Float || b.Kind == SqlKind.Float) return Of(SqlKind.Float);
            if (a.Kind != SqlKind.Decimal && b.Kind != SqlKind.Decimal) return a.Kind >= b.Kind ? (a.Kind == SqlKind.Bit ? Of(SqlKind.Int) : a) : b;
            SqlType x = a.AsDecimal();
            SqlType y = b.AsDecimal();
            if (x.Scale < 0 || y.Scale < 0) return Decimal(38, -1);
            int precision;
            int scale;
            switch (op)
            {
                case "*":
                    precision = x.Precision + y.Precision + 1;
                    scale = x.Scale + y.Scale;
                    break;
                case "/":
                    scale = Math.Max(6, x.Scale + y.Precision + 1);
                    precision = x.Precision - x.Scale + y.Scale + scale;
                    break;
                default:
                    scale = Math.Max(x.Scale, y.Scale);
                    precision = Math.Max(x.Precision - x.Scale, y.Precision - y.Scale) + scale + 1;
                    break;
            }
            if (precision > 38)
            {
                int integral = precision - scale;
                scale = Math.Max(Math.Min(scale, 6), 38 - integral);
                precision = 38;
            }
            return Decimal(precision, Math.Max(0, scale));
        }

        /// <summary>
        /// A value as SQLite holds it (long, double, string, byte[] or null) converted to this type,
        /// as SQL Server converts a value assigned to a variable or column of the type
        /// </summary>
        public object ToStorage(object value)
        {
            if (value == null || value is DBNull) return null;
            switch (Kind)
            {
                case SqlKind.Bit:
                    return ToBool(value) ? 1L : 0L;
                case SqlKind.TinyInt:
                case SqlKind.SmallInt:
                case SqlKind.Int:
                case SqlKind.BigInt:
                    // Integer kinds are stored as long with no range check, so 300 assigned to a
                    // tinyint is kept as 300. SQL Server raises an arithmetic overflow error
                    // instead; only ToClr checks the range.
                    return ToLong(value);
                case SqlKind.Decimal:
                    // Decimals are stored as SQLite doubles, so values with more than about 15
                    // significant digits lose precision. SQL Server keeps decimal exactly, up to
                    // 38 digits.
                    return (double)Round(ToDecimal(value));
                case SqlKind.Float:
                    return ToDouble(value);
                case SqlKind.Date:
                case SqlKind.DateTime:
                    return FormatDate(ToDate(value));
                case SqlKind.Guid:
                    return ToGuid(value).ToString().ToUpperInvariant();
            }
            string text = ToText(value);
            // Over-long text is always cut silently to Length. SQL Server does that on assignment
            // to a variable, but with ANSI_WARNINGS on it raises a truncation error when inserting
            // into a column.
            return Length > 0 && text.Length > Length ? text.Substring(0, Length) : text;
        }

        /// <summary>
        /// A value as SQLite holds it converted to the .NET value of this type (DBNull for NULL)
        /// </summary>
        public object ToClr(object value)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            switch (Kind)
            {
                case SqlKind.Bit: return ToBool(value);
                case SqlKind.TinyInt: return checked((byte)ToLong(value));
                case SqlKind.SmallInt: return checked((short)ToLong(value));
                case SqlKind.Int: return checked((int)ToLong(value));
                case SqlKind.BigInt: return ToLong(value);
                case SqlKind.Decimal: return Round(ToDecimal(value));
                case SqlKind.Float: return ToDouble(value);
                case SqlKind.Date: return ToDate(value).Date;
                case SqlKind.DateTime: return ToDate(value);
                case SqlKind.Guid: return ToGuid(value);
            }
            return ToText(value);
        }

        /// <summary>
        /// A .NET value (a parameter's) as SQLite holds it: dates as text, bool as 1/0, Guid as text, decimal as double
        /// </summary>
        public static object FromClr(object value, SqlType type)
        {
            if (value == null || value is DBNull) return null;
            object stored;
            if (value is string || value is long || value is double || value is byte[]) stored = value;
            else if (value is DateTime) stored = FormatDate((DateTime)value);
            else if (value is bool) stored = (bool)value ? 1L : 0L;
            else if (value is Guid) stored = value.ToString().ToUpperInvariant();
            else if (value is decimal || value is float) stored = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            else if (value is Enum || value is int || value is short || value is byte || value is sbyte || value is ushort || value is uint || value is ulong) stored = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            else stored = Convert.ToString(value, CultureInfo.InvariantCulture);
            return type == null ? stored : type.ToStorage(stored);
        }

        private decimal Round(decimal value)
        {
            if (Scale < 0 || Scale > 28) return value;
            decimal rounded = Math.Round(value, Scale, MidpointRounding.AwayFromZero);
            return rounded + new decimal(0, 0, 0, false, (byte)Scale);
        }

        public static string FormatDate(DateTime value)
        {
            // Three fixed fraction digits are written. SQL Server's datetime instead rounds to
            // steps of .000, .003 and .007 seconds.
            return value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        public static bool TryParseDate(string text, out DateTime value)
        {
            text = text.Trim();
            if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)) return true;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }

        private static Exception ConversionError(object value, string typeName)
        {
            return new SqlServerException(string.Format("Conversion failed when converting the value '{0}' to data type {1}.", ToText(value), typeName));
        }

        private static string ToText(object value)
        {
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is byte[]) return BitConverter.ToString((byte[])value).Replace("-", "");
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool ToBool(object value)
        {
            if (value is long) return (long)value != 0;
            if (value is double) return (double)value != 0;
            string text = ToText(value).Trim();
            if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            throw ConversionError(value, "bit");
        }

        private static long ToLong(object value)
        {
            if (value is long) return (long)value;
            if (value is double) return (long)Math.Truncate((double)value);
            long number;
            if (long.TryParse(ToText(value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number;
            throw ConversionError(value, "int");
        }

        private static decimal ToDecimal(object value)
        {
            if (value is long) return (long)value;
            if (value is double) return (decimal)(double)value;
            decimal number;
            if (decimal.TryParse(ToText(value).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
            throw ConversionError(value, "numeric");
        }

        private static double ToDouble(object value)
        {
            if (value is long) return (long)value;
            if (value is double) return (double)value;
            double number;
            if (double.TryParse(ToText(value).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
            throw ConversionError(value, "float");
        }

        private static DateTime ToDate(object value)
        {
            DateTime date;
            if (value is string && ((string)value).Trim().Length == 0) return new DateTime(1900, 1, 1);
            if (value is string && TryParseDate((string)value, out date)) return date;
            // Only strings convert to dates here; any number throws. SQL Server does convert an
            // int or float to datetime, counting days from 1900-01-01.
            throw new SqlServerException("Conversion failed when converting date and/or time from character string.");
        }

        private static Guid ToGuid(object value)
        {
            Guid guid;
            if (value is byte[] && ((byte[])value).Length == 16) return new Guid((byte[])value);
            if (Guid.TryParse(ToText(value).Trim(), out guid)) return guid;
            throw new SqlServerException("Conversion failed when converting from a character string to uniqueidentifier.");
        }
    }
}
