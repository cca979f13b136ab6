// The SQL Server replacement for this project (SQL Server can't be had here; the T-SQL is run on SQLite):
// rewrites a T-SQL fragment into SQLite's SQL in place, over ScriptDom's token stream: tokens are copied but for the
// ranges of the nodes SQLite says otherwise (ISNULL, GETDATE, NEWID, RIGHT, LEFT, CAST/CONVERT, string '+', N'x', ...).
// Variables become SQLite parameters of the statement sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServer
{
    internal sealed class Translator : TSqlFragmentVisitor
    {
        private sealed class Rewrite
        {
            public int Last;
            public Func<string> Text;
        }

        private readonly IList<TSqlParserToken> tokens;
        private readonly Scope scope;
        private readonly bool ddl;
        private readonly string now;
        private readonly Dictionary<int, List<Rewrite>> rewrites = new Dictionary<int, List<Rewrite>>();
        private readonly HashSet<Rewrite> active = new HashSet<Rewrite>();

        /// <summary>
        /// Variable name (with @) to the name of the SQLite parameter that stands for it
        /// </summary>
        public readonly Dictionary<string, string> Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <param name="ddl">a CREATE TABLE or ALTER TABLE: column types get COLLATE NOCASE, GETDATE() a default SQLite takes</param>
        public Translator(TSqlFragment fragment, Scope scope, bool ddl)
        {
            this.tokens = fragment.ScriptTokenStream;
            this.scope = scope;
            this.ddl = ddl;
            this.now = "'" + SqlType.FormatDate(DateTime.Now) + "'";
            fragment.Accept(this);
        }

        public static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        public string Emit(TSqlFragment fragment)
        {
            return fragment == null ? "" : Emit(fragment.FirstTokenIndex, fragment.LastTokenIndex);
        }

        public string Emit(int first, int last)
        {
            StringBuilder sb = new StringBuilder();
            int i = first;
            while (i <= last)
            {
                Rewrite rewrite = Find(i, last);
                if (rewrite != null)
                {
                    active.Add(rewrite);
                    sb.Append(rewrite.Text());
                    active.Remove(rewrite);
                    i = rewrite.Last + 1;
                    continue;
                }
                sb.Append(TokenText(tokens[i]));
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// The original text of a range of tokens
        /// </summary>
        public string Raw(int first, int last)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = first; i <= last; i++)
            {
                sb.Append(tokens[i].Text);
            }
            return sb.ToString();
        }

        public string Raw(TSqlFragment fragment)
        {
            return Raw(fragment.FirstTokenIndex, fragment.LastTokenIndex);
        }

        public void Replace(int first, int last, string text)
        {
            Add(first, last, () => text);
        }

        /// <summary>
        /// Index of the keyword token before a fragment (the INTO of SELECT ... INTO t)
        /// </summary>
        public int KeywordBefore(TSqlFragment fragment, TSqlTokenType type)
        {
            int i = fragment.FirstTokenIndex - 1;
            while (i >= 0 && tokens[i].TokenType != type)
            {
                i--;
            }
            return i;
        }

        private Rewrite Find(int index, int last)
        {
            List<Rewrite> list;
            if (!rewrites.TryGetValue(index, out list)) return null;
            Rewrite found = null;
            foreach (Rewrite rewrite in list)
            {
                if (rewrite.Last > last || active.Contains(rewrite)) continue;
                if (found == null || rewrite.Last > found.Last) found = rewrite;
            }
            return found;
        }

        private void Add(int first, int last, Func<string> text)
        {
            List<Rewrite> list;
            if (!rewrites.TryGetValue(first, out list))
            {
                list = new List<Rewrite>();
                rewrites.Add(first, list);
            }
            list.Add(new Rewrite { Last = last, Text = text });
        }

        private void Add(TSqlFragment fragment, Func<string> text)
        {
            Add(fragment.FirstTokenIndex, fragment.LastTokenIndex, text);
        }

        private string TokenText(TSqlParserToken token)
        {
            switch (token.TokenType)
            {
                case TSqlTokenType.SingleLineComment:
                case TSqlTokenType.MultilineComment:
                case TSqlTokenType.Semicolon:
                    return " ";
                case TSqlTokenType.UnicodeStringLiteral:
                    return token.Text.Substring(1);
                case TSqlTokenType.Variable:
                    return VariableText(token.Text);
                case TSqlTokenType.Clustered:
                case TSqlTokenType.NonClustered:
                    return ddl ? "" : token.Text;
            }
            return token.Text;
        }

        private string VariableText(string name)
        {
            if (!name.StartsWith("@@", StringComparison.Ordinal) && scope.Find(name) == null)
            {
                throw new SqlServerException(string.Format("Must declare the scalar variable \"{0}\".", name));
            }
            string parameter;
            if (!Parameters.TryGetValue(name, out parameter))
            {
                parameter = "@__v" + Parameters.Count.ToString(CultureInfo.InvariantCulture);
                Parameters.Add(name, parameter);
            }
            return parameter;
        }

        private string Arguments(IList<ScalarExpression> parameters)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ScalarExpression parameter in parameters)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(Emit(parameter));
            }
            return sb.ToString();
        }

        public override void Visit(FunctionCall node)
        {
            if (node.CallTarget != null) return;
            IList<ScalarExpression> p = node.Parameters;
            switch (node.FunctionName.Value.ToUpperInvariant())
            {
                case "ISNULL":
                    Add(node, () => "IFNULL(" + Arguments(p) + ")");
                    break;
                case "GETDATE":
                    Add(node, () => ddl ? "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))" : now);
                    break;
                case "NEWID":
                    Add(node, () => "tsql_newid()");
                    break;
                case "LEN":
                    Add(node, () => "length(rtrim(" + Emit(p[0]) + "))");
                    break;
                case "SUBSTRING":
                    Add(node, () => "substr(" + Arguments(p) + ")");
                    break;
                case "OBJECT_ID":
                    Add(node, () => "(SELECT 1 FROM sqlite_master WHERE type IN ('table', 'view') AND name = tsql_objname(" + Emit(p[0]) + ") COLLATE NOCASE"
                        + " UNION ALL SELECT 1 FROM " + BatchRunner.ProcedureTable + " WHERE name = tsql_objname(" + Emit(p[0]) + ") LIMIT 1)");
                    break;
            }
        }

        public override void Visit(LeftFunctionCall node)
        {
            Add(node, () => "substr(" + Emit(node.Parameters[0]) + ", 1, " + Emit(node.Parameters[1]) + ")");
        }

        public override void Visit(RightFunctionCall node)
        {
            Add(node, () => "tsql_right(" + Emit(node.Parameters[0]) + ", " + Emit(node.Parameters[1]) + ")");
        }

        public override void Visit(CastCall node)
        {
            Add(node, () => Cast(Emit(node.Parameter), node.DataType));
        }

        public override void Visit(ConvertCall node)
        {
            Add(node, () => Cast(Emit(node.Parameter), node.DataType));
        }

        public override void Visit(BinaryExpression node)
        {
            if (node.BinaryExpressionType != BinaryExpressionType.Add) return;
            SqlType a = TypeInference.Infer(node.FirstExpression, scope, null);
            SqlType b = TypeInference.Infer(node.SecondExpression, scope, null);
            if (a != null && b != null && a.IsNumeric && b.IsNumeric) return;
            Add(node, () => "tsql_add(" + Emit(node.FirstExpression) + ", " + Emit(node.SecondExpression) + ")");
        }

        public override void Visit(SelectScalarExpression node)
        {
            // alias = expression
            if (node.ColumnName != null && node.ColumnName.FirstTokenIndex < node.Expression.FirstTokenIndex)
            {
                Add(node, () => Emit(node.Expression) + " AS " + Quote(node.ColumnName.Value));
            }
        }

        public override void Visit(SelectSetVariable node)
        {
            Add(node, () => Emit(node.Expression));
        }

        public override void Visit(IdentityFunctionCall node)
        {
            // IDENTITY() of SELECT ... INTO becomes NULL, so the new column gets no generated
            // numbers, while SQL Server makes it an identity column.
            Add(node, () => "NULL");
        }

        public override void Visit(SchemaObjectName node)
        {
            if (node.SchemaIdentifier != null && node.BaseIdentifier != null)
            {
                // The schema part is dropped, so dbo.T and any other schema's T name the same
                // table here, while SQL Server keeps them apart.
                Add(node, () => Emit(node.BaseIdentifier));
            }
        }

        /// <summary>
        /// Table hints (WITH (UPDLOCK, HOLDLOCK)) are dropped: SQLite takes one writer at a time
        /// </summary>
        public override void Visit(NamedTableReference node)
        {
            if (node.TableHints.Count == 0) return;
            int first = node.TableHints[0].FirstTokenIndex;
            while (tokens[first].TokenType != TSqlTokenType.LeftParenthesis) first--;
            int before = first - 1;
            while (tokens[before].TokenType == TSqlTokenType.WhiteSpace) before--;
            if (tokens[before].TokenType == TSqlTokenType.With) first = before;
            int last = node.TableHints[node.TableHints.Count - 1].LastTokenIndex;
            while (tokens[last].TokenType != TSqlTokenType.RightParenthesis) last++;
            Replace(first, last, "");
        }

        public override void Visit(ColumnDefinition node)
        {
            if (!ddl || node.DataType == null) return;
            Add(node.DataType, () => DdlType(Raw(node.DataType)));
            if (node.Collation != null)
            {
                // A column's COLLATE clause is removed and DdlType gives string columns NOCASE, so
                // a column declared with a case-sensitive collation still compares
                // case-insensitively here, unlike SQL Server.
                Replace(KeywordBefore(node.Collation, TSqlTokenType.Collate), node.Collation.LastTokenIndex, "");
            }
        }

        /// <summary>
        /// A column type of a CREATE TABLE: the T-SQL name without (MAX), character types case-insensitive
        /// as in SQL Server's default collation
        /// </summary>
        public static string DdlType(string typeName)
        {
            string name = Regex.Replace(typeName, @"\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase);
            SqlType type = SqlType.Parse(name);
            if (type != null && (type.Kind == SqlKind.String || type.Kind == SqlKind.Guid)) name += " COLLATE NOCASE";
            return name;
        }

        private string Cast(string value, DataTypeReference dataType)
        {
            SqlType type = SqlType.Parse(Raw(dataType));
            if (type == null) return value;
            switch (type.Kind)
            {
                case SqlKind.TinyInt:
                case SqlKind.SmallInt:
                case SqlKind.Int:
                case SqlKind.BigInt:
                    return "CAST(" + value + " AS INTEGER)";
                case SqlKind.Bit:
                    return "tsql_bit(" + value + ")";
                case SqlKind.Decimal:
                    return "tsql_decimal(" + value + ", " + type.Scale.ToString(CultureInfo.InvariantCulture) + ")";
                case SqlKind.Float:
                    return "CAST(" + value + " AS REAL)";
                case SqlKind.DateTime:
                    return "tsql_datetime(" + value + ", 0)";
                case SqlKind.Date:
                    return "tsql_datetime(" + value + ", 1)";
                case SqlKind.String:
                    if (type.Length < 0) return "CAST(" + value + " AS TEXT)";
                    return "substr(CAST(" + value + " AS TEXT), 1, " + (type.Length == 0 ? 30 : type.Length).ToString(CultureInfo.InvariantCulture) + ")";
            }
            return value;
        }
    }
}
