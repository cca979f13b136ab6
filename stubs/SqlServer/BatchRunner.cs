// The SQL Server replacement for this project (SQL Server can't be had here; the T-SQL is run on SQLite):
// runs the statements of a command one by one: DML and queries rewritten for SQLite and sent to it with the
// variables as parameters, procedural T-SQL (DECLARE, SET, IF, WHILE, cursors, EXEC) interpreted here,
// result columns typed as SQL Server types them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Mono.Data.Sqlite;

namespace SqlServer
{
    internal sealed class BatchRunner
    {
        /// <summary>
        /// The table of the database file that keeps the procedures, so that every connection sees them
        /// </summary>
        public const string ProcedureTable = "sqlserver_procedures";

        private static readonly Dictionary<string, ProcedureStatementBody> ParsedProcedures = new Dictionary<string, ProcedureStatementBody>();
        private static readonly object DefaultArgument = new object();

        private enum Flow
        {
            Next,
            Break,
            Continue,
            Return
        }

        private sealed class Cursor
        {
            public SelectStatement Select;
            public List<object[]> Rows;
            public int Position;
        }

        private sealed class Column
        {
            public SqlType Type;
            public bool Unnamed;
            public bool FromDeclaration;
            public bool NullLiteral;
            public bool Identity;
        }

        private sealed class RawResult
        {
            public string[] Names;
            public string[] Declared;
            public List<object[]> Rows = new List<object[]>();
        }

        private sealed class TypedResult
        {
            public string[] Names;
            public SqlType[] Types;
            public List<object[]> Rows;
        }

        private sealed class Argument
        {
            public string Name;
            public object Value;
        }

        private sealed class Target
        {
            public string Table;
            public string RowidOwner;
            public bool InFrom;
        }

        private readonly SqliteConnection sqlite;
        private readonly Dictionary<string, Cursor> cursors = new Dictionary<string, Cursor>(StringComparer.OrdinalIgnoreCase);
        private int fetchStatus = -1;

        public readonly List<DataTable> Results = new List<DataTable>();
        public int RowsAffected = -1;

        private BatchRunner(SqlServerConnection connection)
        {
            this.sqlite = connection.Sqlite;
        }

        public static BatchRunner Run(SqlServerConnection connection, SqlServerCommand command)
        {
            BatchRunner runner = new BatchRunner(connection);
            if (command.CommandType == CommandType.StoredProcedure)
            {
                List<Argument> arguments = new List<Argument>();
                foreach (SqlServerParameter parameter in command.Parameters)
                {
                    arguments.Add(new Argument { Name = "@" + parameter.ParameterName.TrimStart('@'), Value = parameter.StorageValue });
                }
                string name = command.CommandText.Trim();
                // Only the part after the last dot is used, with brackets trimmed, so a schema
                // name is ignored here. SQL Server instead looks the procedure up in that schema.
                runner.CallProcedure(name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']'), arguments);
            }
            else
            {
                runner.RunScript(command.CommandText, () => runner.CommandScope(command));
            }
            return runner;
        }

        private Scope CommandScope(SqlServerCommand command)
        {
            Scope scope = new Scope(this);
            foreach (SqlServerParameter parameter in command.Parameters)
            {
                string name = "@" + parameter.ParameterName.TrimStart('@');
                if (scope.Find(name) == null) scope.Declare(name, parameter.SqlType, parameter.StorageValue);
            }
            return scope;
        }

        public object Global(string name)
        {
            if (name.Equals("@@FETCH_STATUS", StringComparison.OrdinalIgnoreCase)) return (long)fetchStatus;
            // Only @@FETCH_STATUS is known here; any other global, such as @@ROWCOUNT or
            // @@IDENTITY, throws, where SQL Server returns a value.
            throw new SqlServerException(string.Format("The SQL Server replacement does not know {0}.", name));
        }

        private static TSqlScript Parse(string text)
        {
            IList<ParseError> errors;
            TSqlScript script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(text ?? ""), out errors);
            if (errors.Count > 0) throw new SqlServerException(errors[0].Message);
            return script;
        }

        private void RunScript(string text, Func<Scope> newScope)
        {
            foreach (TSqlBatch batch in Parse(text).Batches)
            {
                RunStatements(batch.Statements, newScope());
            }
        }

        private Flow RunStatements(IList<TSqlStatement> statements, Scope scope)
        {
            foreach (TSqlStatement statement in statements)
            {
                Flow flow = Exec(statement, scope);
                if (flow != Flow.Next) return flow;
            }
            return Flow.Next;
        }

        private Flow Exec(TSqlStatement statement, Scope scope)
        {
            switch (statement)
            {
                case SelectStatement s:
                    ExecSelect(s, scope);
                    break;
                case InsertStatement s:
                    ExecInsert(s, scope);
                    break;
                case UpdateStatement s:
                    ExecUpdate(s, scope);
                    break;
                case DeleteStatement s:
                    ExecDelete(s, scope);
                    break;
                case CreateTableStatement s:
                    Translator tableTranslator = new Translator(s, scope, true);
                    NonQuery(tableTranslator.Emit(s), tableTranslator, scope);
                    break;
                case CreateViewStatement s:
                    ExecCreateView(s, scope);
                    break;
                case ProcedureStatementBody s:
                    ExecCreateProcedure(s);
                    break;
                case AlterTableAddTableElementStatement s:
                    Translator alterTranslator = new Translator(s, scope, true);
                    foreach (ColumnDefinition column in s.Definition.ColumnDefinitions)
                    {
                        NonQuery("ALTER TABLE " + alterTranslator.Emit(s.SchemaObjectName) + " ADD COLUMN " + alterTranslator.Emit(column), alterTranslator, scope);
                    }
                    break;
                case AlterTableDropTableElementStatement s:
                    foreach (AlterTableDropTableElement element in s.AlterTableDropTableElements)
                    {
                        // Only columns can be dropped here; dropping a constraint, which SQL
                        // Server allows, throws.
                        if (element.TableElementType != TableElementType.Column) throw Unsupported(s);
                        NonQuery("ALTER TABLE " + Translator.Quote(s.SchemaObjectName.BaseIdentifier.Value) + " DROP COLUMN " + Translator.Quote(element.Name.Value), null, scope);
                    }
                    break;
                case DropTableStatement s:
                    ExecDropTable(s);
                    break;
                case DeclareVariableStatement s:
                    foreach (DeclareVariableElement element in s.Declarations)
                    {
                        SqlType type = DeclaredType(element.DataType);
                        scope.Declare(element.VariableName.Value, type, element.Value == null ? null : type.ToStorage(Eval(element.Value, scope)));
                    }
                    break;
                case SetVariableStatement s:
                    // Only the plain SET @v = expression form runs here. Compound forms such as
                    // SET @v += 1, which SQL Server accepts, throw.
                    if (s.Variable == null || s.Expression == null || s.AssignmentKind != AssignmentKind.Equals) throw Unsupported(s);
                    scope.Assign(s.Variable.Name, Eval(s.Expression, scope));
                    break;
                case IfStatement s:
                    if (Condition(s.Predicate, scope)) return Exec(s.ThenStatement, scope);
                    if (s.ElseStatement != null) return Exec(s.ElseStatement, scope);
                    break;
                case WhileStatement s:
                    while (Condition(s.Predicate, scope))
                    {
                        Flow flow = Exec(s.Statement, scope);
                        if (flow == Flow.Break) break;
                        if (flow == Flow.Return) return flow;
                    }
                    break;
                case BeginEndBlockStatement s:
                    return RunStatements(s.StatementList.Statements, scope);
                case BreakStatement s:
                    return Flow.Break;
                case ContinueStatement s:
                    return Flow.Continue;
                case ReturnStatement s:
                    // The RETURN value is never evaluated, so a procedure yields no return status
                    // here, unlike SQL Server.
                    return Flow.Return;
                case DeclareCursorStatement s:
                    cursors[s.Name.Value] = new Cursor { Select = s.CursorDefinition.Select };
                    break;
                case OpenCursorStatement s:
                    Cursor opened = FindCursor(s.Cursor);
                    // OPEN reads every row at once, so later changes to the tables are not seen by
                    // FETCH. In SQL Server, only STATIC or INSENSITIVE cursors behave this way.
                    opened.Rows = Run(opened.Select, scope).Rows;
                    opened.Position = 0;
                    break;
                case FetchCursorStatement s:
                    ExecFetch(s, scope);
                    break;
                case CloseCursorStatement s:
                    FindCursor(s.Cursor).Rows = null;
                    break;
                case DeallocateCursorStatement s:
                    FindCursor(s.Cursor);
                    cursors.Remove(s.Cursor.Name.Value);
                    break;
                case ExecuteStatement s:
                    ExecExecute(s, scope);
                    break;
                case PredicateSetStatement s:
                    // SET options such as NOCOUNT are ignored here. RowsAffected still counts
                    // after SET NOCOUNT ON, where SQL Server reports -1 to ExecuteNonQuery.
                    break;
                default:
                    throw Unsupported(statement);
            }
            return Flow.Next;
        }

        private static SqlServerException Unsupported(TSqlFragment fragment)
        {
            return new SqlServerException(string.Format("The SQL Server replacement does not run this statement ({0}): {1}", fragment.GetType().Name, TypeInference.RawText(fragment)));
        }

        private void AddRowsAffected(int count)
        {
            RowsAffected = (RowsAffected < 0 ? 0 : RowsAffected) + count;
        }

        // ---- running SQL on SQLite ----

        private SqliteCommand Command(string sql, Translator translator, Scope scope, object[] values)
        {
            SqliteCommand command = sqlite.CreateCommand();
            command.CommandText = sql;
            if (translator != null)
            {
                foreach (KeyValuePair<string, string> parameter in translator.Parameters)
                {
                    command.Parameters.Add(new SqliteParameter(parameter.Value, scope.Value(parameter.Key) ?? DBNull.Value));
                }
            }
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.Add(new SqliteParameter("@p" + i.ToString(CultureInfo.InvariantCulture), values[i] ?? DBNull.Value));
            }
            return command;
        }

        private int NonQuery(string sql, Translator translator, Scope scope, params object[] values)
        {
            using (SqliteCommand command = Command(sql, translator, scope, values))
            {
                try
                {
                    return command.ExecuteNonQuery();
                }
                catch (SqliteException e)
                {
                    throw SqlServerException.FromSqlite(e, sql);
                }
            }
        }

        private RawResult Query(string sql, Translator translator, Scope scope, params object[] values)
        {
            RawResult result = new RawResult();
            using (SqliteCommand command = Command(sql, translator, scope, values))
            {
                try
                {
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        int count = reader.FieldCount;
                        result.Names = new string[count];
                        result.Declared = new string[count];
                        int[] getters = new int[count];
                        for (int i = 0; i < count; i++)
                        {
                            result.Names[i] = reader.GetName(i);
                            result.Declared[i] = reader.GetDataTypeName(i);
                            SqlType declared = SqlType.Parse(result.Declared[i]);
                            getters[i] = declared != null && (declared.Kind == SqlKind.String || declared.Kind == SqlKind.Guid || declared.Kind == SqlKind.Date || declared.Kind == SqlKind.DateTime) ? 2 : 0;
                        }
                        while (reader.Read())
                        {
                            object[] row = new object[count];
                            for (int i = 0; i < count; i++)
                            {
                                row[i] = ReadStored(reader, i, ref getters[i]);
                            }
                            result.Rows.Add(row);
                        }
                    }
                }
                catch (SqliteException e)
                {
                    throw SqlServerException.FromSqlite(e, sql);
                }
            }
            return result;
        }

        /// <summary>
        /// The value as SQLite stores it (long, double, string, byte[], null). Mono's GetValue converts by the declared
        /// type, or for an expression by the type of the first row's value, so the getter that matches the stored class
        /// is found by trying, the one that matched last first (text first for character columns).
        /// </summary>
        private static object ReadStored(SqliteDataReader reader, int i, ref int getter)
        {
            if (reader.IsDBNull(i)) return null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                int kind = (getter + attempt) % 3;
                try
                {
                    object value;
                    if (kind == 0) value = reader.GetInt64(i);
                    else if (kind == 1) value = reader.GetDouble(i);
                    else value = reader.GetString(i);
                    getter = kind;
                    return value;
                }
                catch (InvalidCastException)
                {
                }
            }
            return reader.GetValue(i);
        }

        private object Eval(ScalarExpression expression, Scope scope)
        {
            Translator translator = new Translator(expression, scope, false);
            return Query("SELECT " + translator.Emit(expression), translator, scope).Rows[0][0];
        }

        private bool Condition(BooleanExpression predicate, Scope scope)
        {
            Translator translator = new Translator(predicate, scope, false);
            object value = Query("SELECT CASE WHEN " + translator.Emit(predicate) + " THEN 1 ELSE 0 END", translator, scope).Rows[0][0];
            return Convert.ToInt64(value, CultureInfo.InvariantCulture) == 1;
        }

        private SqlType DeclaredType(DataTypeReference dataType)
        {
            SqlType type = SqlType.Parse(TypeInference.RawText(dataType));
            if (type == null) throw new SqlServerException(string.Format("Cannot find data type {0}.", TypeInference.RawText(dataType)));
            return type.Kind == SqlKind.String && type.Length == 0 ? SqlType.String(1) : type;
        }

        private bool Exists(string name)
        {
            return Query("SELECT 1 FROM sqlite_master WHERE type IN ('table', 'view') AND name = @p0 COLLATE NOCASE", null, null, name).Rows.Count > 0;
        }

        // ---- SELECT ----

        private static QuerySpecification FirstSpecification(QueryExpression query)
        {
            while (!(query is QuerySpecification))
            {
                if (query is QueryParenthesisExpression) query = ((QueryParenthesisExpression)query).QueryExpression;
                else if (query is BinaryQueryExpression) query = ((BinaryQueryExpression)query).FirstQueryExpression;
                else return null;
            }
            return (QuerySpecification)query;
        }

        private void ExecSelect(SelectStatement statement, Scope scope)
        {
            QuerySpecification first = FirstSpecification(statement.QueryExpression);
            if (first != null && first.SelectElements.Count > 0 && first.SelectElements[0] is SelectSetVariable)
            {
                RawResult assigned = Run(statement, scope);
                foreach (object[] row in assigned.Rows)
                {
                    for (int i = 0; i < row.Length; i++)
                    {
                        scope.Assign(((SelectSetVariable)first.SelectElements[i]).Variable.Name, row[i]);
                    }
                }
                return;
            }
            TypedResult result = RunTyped(statement, scope);
            if (statement.Into != null)
            {
                SelectInto(statement.Into.BaseIdentifier.Value, result, scope);
                return;
            }
            Results.Add(ToTable(result));
        }

        /// <summary>
        /// The rows of a SELECT (without its INTO), untyped
        /// </summary>
        private RawResult Run(SelectStatement statement, Scope scope)
        {
            Translator translator;
            return Run(statement, scope, out translator);
        }

        private RawResult Run(SelectStatement statement, Scope scope, out Translator translator)
        {
            translator = new Translator(statement, scope, false);
            if (statement.Into != null)
            {
                translator.Replace(translator.KeywordBefore(statement.Into, TSqlTokenType.Into), statement.Into.LastTokenIndex, "");
            }
            return Query(translator.Emit(statement), translator, scope);
        }

        /// <summary>
        /// The rows of a SELECT with its columns typed: from the T-SQL expression where it tells, else from the declared
        /// type SQLite gives for a column, else from the values
        /// </summary>
        private TypedResult RunTyped(SelectStatement statement, Scope scope)
        {
            Translator translator;
            RawResult raw = Run(statement, scope, out translator);
            int count = raw.Names.Length;
            string with = statement.WithCtesAndXmlNamespaces == null ? "" : translator.Emit(statement.WithCtesAndXmlNamespaces) + " ";
            List<Column> columns = Columns(statement.QueryExpression, with, translator, scope, count);
            TypedResult result = new TypedResult { Names = new string[count], Types = new SqlType[count], Rows = raw.Rows };
            for (int i = 0; i < count; i++)
            {
                Column column = i < columns.Count ? columns[i] : new Column { FromDeclaration = true };
                result.Names[i] = column.Unnamed ? "" : raw.Names[i];
                result.Types[i] = column.Type ?? SqlType.Parse(raw.Declared[i]) ?? (column.NullLiteral ? SqlType.Of(SqlKind.Int) : SqlType.FromValues(raw.Rows, i));
                if (column.Identity)
                {
                    // IDENTITY(INT,1,1) numbers the rows in the order they come (the statement's ORDER BY)
                    for (int row = 0; row < raw.Rows.Count; row++)
                    {
                        raw.Rows[row][i] = (long)row + 1;
                    }
                }
            }
            return result;
        }

        private List<Column> Columns(QueryExpression query, string with, Translator translator, Scope scope, int count)
        {
            if (query is QueryParenthesisExpression)
            {
                return Columns(((QueryParenthesisExpression)query).QueryExpression, with, translator, scope, count);
            }
            if (query is BinaryQueryExpression)
            {
                BinaryQueryExpression union = (BinaryQueryExpression)query;
                List<Column> first = Columns(union.FirstQueryExpression, with, translator, scope, count);
                List<Column> second = Columns(union.SecondQueryExpression, with, translator, scope, count);
                for (int i = 0; i < first.Count && i < second.Count; i++)
                {
                    // a column typed by its first query unless that one does not tell (an expression of unknown type, NULL)
                    if (first[i].Type == null && !first[i].FromDeclaration && !second[i].NullLiteral)
                    {
                        first[i].Type = second[i].Type;
                        first[i].NullLiteral = false;
                    }
                }
                return first;
            }
            List<Column> columns = new List<Column>();
            QuerySpecification specification = query as QuerySpecification;
            if (specification == null) return columns;
            int stars = 0;
            foreach (SelectElement element in specification.SelectElements)
            {
                if (element is SelectStarExpression) stars++;
            }
            Dictionary<string, SqlType> declared = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
            Func<ColumnReferenceExpression, SqlType> resolve = reference => ReferencedColumnType(with, specification, reference, translator, scope, declared);
            foreach (SelectElement element in specification.SelectElements)
            {
                if (element is SelectStarExpression)
                {
                    int starCount = stars == 1 ? count - (specification.SelectElements.Count - 1) : StarCount(with, specification, element, translator, scope);
                    for (int i = 0; i < starCount; i++)
                    {
                        columns.Add(new Column { FromDeclaration = true });
                    }
                    continue;
                }
                SelectScalarExpression scalar = element as SelectScalarExpression;
                Column column = new Column();
                if (scalar != null)
                {
                    column.Unnamed = scalar.ColumnName == null && !(scalar.Expression is ColumnReferenceExpression);
                    column.Identity = scalar.Expression is IdentityFunctionCall;
                    column.FromDeclaration = scalar.Expression is ColumnReferenceExpression;
                    column.NullLiteral = scalar.Expression is NullLiteral;
                    if (!column.FromDeclaration && !column.NullLiteral) column.Type = TypeInference.Infer(scalar.Expression, scope, resolve);
                }
                columns.Add(column);
            }
            return columns;
        }

        /// <summary>
        /// The declared type of a column that an expression refers to, asked of SQLite with the query's FROM
        /// </summary>
        private SqlType ReferencedColumnType(string with, QuerySpecification specification, ColumnReferenceExpression reference, Translator translator, Scope scope, Dictionary<string, SqlType> declared)
        {
            if (specification.FromClause == null || reference.ColumnType != ColumnType.Regular) return null;
            string text = translator.Emit(reference);
            SqlType type;
            if (declared.TryGetValue(text, out type)) return type;
            try
            {
                type = SqlType.Parse(Query(with + "SELECT " + text + " " + translator.Emit(specification.FromClause) + " LIMIT 0", translator, scope).Declared[0]);
            }
            catch (SqlServerException)
            {
                type = null;
            }
            declared[text] = type;
            return type;
        }

        private int StarCount(string with, QuerySpecification specification, SelectElement star, Translator translator, Scope scope)
        {
            return Query(with + "SELECT " + translator.Emit(star) + " " + translator.Emit(specification.FromClause) + " LIMIT 0", translator, scope).Names.Length;
        }

        /// <summary>
        /// The result table, named as SqlDataAdapter names: unnamed columns Column1, Column2..., repeated names numbered
        /// </summary>
        private static DataTable ToTable(TypedResult result)
        {
            DataTable table = new DataTable();
            int unnamed = 0;
            for (int i = 0; i < result.Names.Length; i++)
            {
                string name = result.Names[i];
                if (string.IsNullOrEmpty(name))
                {
                    do
                    {
                        unnamed++;
                        name = "Column" + unnamed.ToString(CultureInfo.InvariantCulture);
                    }
                    while (table.Columns.Contains(name));
                }
                else if (table.Columns.Contains(name))
                {
                    int number = 1;
                    while (table.Columns.Contains(name + number.ToString(CultureInfo.InvariantCulture)))
                    {
                        number++;
                    }
                    name += number.ToString(CultureInfo.InvariantCulture);
                }
                table.Columns.Add(name, result.Types[i].ClrType);
            }
            table.BeginLoadData();
            foreach (object[] row in result.Rows)
            {
                object[] values = new object[row.Length];
                for (int i = 0; i < row.Length; i++)
                {
                    values[i] = result.Types[i].ToClr(row[i]);
                }
                table.LoadDataRow(values, true);
            }
            table.EndLoadData();
            return table;
        }

        /// <summary>
        /// SELECT ... INTO: the table made with the typed columns, then the rows inserted
        /// </summary>
        private void SelectInto(string tableName, TypedResult result, Scope scope)
        {
            StringBuilder create = new StringBuilder();
            StringBuilder values = new StringBuilder();
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < result.Names.Length; i++)
            {
                string name = result.Names[i];
                if (string.IsNullOrEmpty(name)) throw new SqlServerException(string.Format("No column name was specified for column {0} of '{1}'.", i + 1, tableName));
                if (!names.Add(name)) throw new SqlServerException(string.Format("Column names in each table must be unique. Column name '{0}' in table '{1}' is specified more than once.", name, tableName));
                create.Append(i == 0 ? "" : ", ").Append(Translator.Quote(name)).Append(' ').Append(Translator.DdlType(result.Types[i].DdlName));
                values.Append(i == 0 ? "@p" : ", @p").Append(i.ToString(CultureInfo.InvariantCulture));
            }
            NonQuery("CREATE TABLE " + Translator.Quote(tableName) + " (" + create + ")", null, scope);
            string insert = "INSERT INTO " + Translator.Quote(tableName) + " VALUES (" + values + ")";
            using (SqliteCommand command = sqlite.CreateCommand())
            {
                command.CommandText = insert;
                foreach (object[] row in result.Rows)
                {
                    // new parameters for each row: Mono's keep the type of their first value
                    command.Parameters.Clear();
                    for (int i = 0; i < row.Length; i++)
                    {
                        command.Parameters.Add(new SqliteParameter("@p" + i.ToString(CultureInfo.InvariantCulture), row[i] ?? DBNull.Value));
                    }
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (SqliteException e)
                    {
                        throw SqlServerException.FromSqlite(e, insert);
                    }
                }
            }
            AddRowsAffected(result.Rows.Count);
        }

        // ---- INSERT, UPDATE, DELETE ----

        private void ExecInsert(InsertStatement statement, Scope scope)
        {
            InsertSpecification specification = statement.InsertSpecification;
            Translator translator = new Translator(statement, scope, false);
            StringBuilder sql = new StringBuilder();
            if (statement.WithCtesAndXmlNamespaces != null) sql.Append(translator.Emit(statement.WithCtesAndXmlNamespaces)).Append(' ');
            sql.Append("INSERT INTO ").Append(translator.Emit(specification.Target));
            List<string> columns = new List<string>();
            foreach (ColumnReferenceExpression column in specification.Columns)
            {
                columns.Add(column.MultiPartIdentifier.Identifiers[column.MultiPartIdentifier.Count - 1].Value);
            }
            if (columns.Count > 0)
            {
                sql.Append(" (");
                for (int i = 0; i < columns.Count; i++)
                {
                    sql.Append(i == 0 ? "" : ", ").Append(Translator.Quote(columns[i]));
                }
                sql.Append(')');
            }
            sql.Append(' ');
            if (specification.InsertSource is SelectInsertSource)
            {
                sql.Append(translator.Emit(((SelectInsertSource)specification.InsertSource).Select));
            }
            else if (specification.InsertSource is ValuesInsertSource && ((ValuesInsertSource)specification.InsertSource).IsDefaultValues)
            {
                sql.Append("DEFAULT VALUES");
            }
            else if (specification.InsertSource is ValuesInsertSource)
            {
                // a date given as text goes into a DATETIME column in the form the other dates have
                List<SqlType> types = ColumnTypes(specification.Target, columns, scope);
                sql.Append("VALUES ");
                bool firstRow = true;
                foreach (RowValue row in ((ValuesInsertSource)specification.InsertSource).RowValues)
                {
                    sql.Append(firstRow ? "(" : ", (");
                    for (int i = 0; i < row.ColumnValues.Count; i++)
                    {
                        string value = translator.Emit(row.ColumnValues[i]);
                        SqlType type = i < types.Count ? types[i] : null;
                        if (type != null && (type.Kind == SqlKind.DateTime || type.Kind == SqlKind.Date))
                        {
                            value = "tsql_datetime(" + value + ", " + (type.Kind == SqlKind.Date ? "1" : "0") + ")";
                        }
                        sql.Append(i == 0 ? "" : ", ").Append(value);
                    }
                    sql.Append(')');
                    firstRow = false;
                }
            }
            else
            {
                throw Unsupported(statement);
            }
            AddRowsAffected(NonQuery(sql.ToString(), translator, scope));
        }

        /// <summary>
        /// The declared types of the named columns of a table (of all its columns when none is named)
        /// </summary>
        private List<SqlType> ColumnTypes(TableReference target, List<string> columns, Scope scope)
        {
            List<SqlType> types = new List<SqlType>();
            NamedTableReference named = target as NamedTableReference;
            if (named == null) return types;
            RawResult info = Query("PRAGMA table_info(" + Translator.Quote(named.SchemaObject.BaseIdentifier.Value) + ")", null, scope);
            if (columns.Count == 0)
            {
                foreach (object[] row in info.Rows)
                {
                    types.Add(SqlType.Parse(Convert.ToString(row[2], CultureInfo.InvariantCulture)));
                }
                return types;
            }
            foreach (string column in columns)
            {
                SqlType type = null;
                foreach (object[] row in info.Rows)
                {
                    if (string.Equals(Convert.ToString(row[1], CultureInfo.InvariantCulture), column, StringComparison.OrdinalIgnoreCase)) type = SqlType.Parse(Convert.ToString(row[2], CultureInfo.InvariantCulture));
                }
                types.Add(type);
            }
            return types;
        }

        private static void NamedTables(TableReference reference, List<NamedTableReference> found)
        {
            if (reference is NamedTableReference)
            {
                found.Add((NamedTableReference)reference);
            }
            else if (reference is JoinTableReference)
            {
                NamedTables(((JoinTableReference)reference).FirstTableReference, found);
                NamedTables(((JoinTableReference)reference).SecondTableReference, found);
            }
            else if (reference is JoinParenthesisTableReference)
            {
                NamedTables(((JoinParenthesisTableReference)reference).Join, found);
            }
        }

        /// <summary>
        /// The table an UPDATE/DELETE with a FROM changes: the target names an alias of the FROM, or a table of it
        /// </summary>
        private static Target FindTarget(TableReference targetReference, FromClause from)
        {
            NamedTableReference target = targetReference as NamedTableReference;
            if (target == null) throw Unsupported(targetReference);
            string name = target.SchemaObject.BaseIdentifier.Value;
            List<NamedTableReference> tables = new List<NamedTableReference>();
            foreach (TableReference reference in from.TableReferences)
            {
                NamedTables(reference, tables);
            }
            foreach (NamedTableReference table in tables)
            {
                if (table.Alias != null && string.Equals(table.Alias.Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    return new Target { Table = table.SchemaObject.BaseIdentifier.Value, RowidOwner = table.Alias.Value, InFrom = true };
                }
            }
            foreach (NamedTableReference table in tables)
            {
                if (string.Equals(table.SchemaObject.BaseIdentifier.Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    return new Target { Table = name, RowidOwner = table.Alias == null ? name : table.Alias.Value, InFrom = true };
                }
            }
            return new Target { Table = name, RowidOwner = name, InFrom = false };
        }

        private static string FromList(Translator translator, FromClause from, Target target)
        {
            StringBuilder sb = new StringBuilder();
            if (!target.InFrom) sb.Append(Translator.Quote(target.Table));
            foreach (TableReference reference in from.TableReferences)
            {
                sb.Append(sb.Length == 0 ? "" : ", ").Append(translator.Emit(reference));
            }
            return sb.ToString();
        }

        private void ExecUpdate(UpdateStatement statement, Scope scope)
        {
            UpdateSpecification specification = statement.UpdateSpecification;
            Translator translator = new Translator(statement, scope, false);
            List<AssignmentSetClause> sets = new List<AssignmentSetClause>();
            foreach (SetClause clause in specification.SetClauses)
            {
                AssignmentSetClause assignment = clause as AssignmentSetClause;
                // An UPDATE that sets a variable or uses a compound assignment throws here; SQL
                // Server accepts both.
                if (assignment == null || assignment.Column == null || assignment.Variable != null || assignment.AssignmentKind != AssignmentKind.Equals) throw Unsupported(clause);
                sets.Add(assignment);
            }
            StringBuilder sql = new StringBuilder();
            if (statement.WithCtesAndXmlNamespaces != null) sql.Append(translator.Emit(statement.WithCtesAndXmlNamespaces)).Append(' ');
            if (specification.FromClause == null)
            {
                sql.Append("UPDATE ").Append(translator.Emit(specification.Target)).Append(" SET ");
                for (int i = 0; i < sets.Count; i++)
                {
                    sql.Append(i == 0 ? "" : ", ").Append(ColumnName(sets[i].Column)).Append(" = ").Append(translator.Emit(sets[i].NewValue));
                }
                sql.Append(' ').Append(translator.Emit(specification.WhereClause));
            }
            else
            {
                // UPDATE T AS __t SET c = __s.__v0 FROM (SELECT A.rowid AS __rid, (expression) AS __v0 FROM ... WHERE ...) AS __s WHERE __t.rowid = __s.__rid
                Target target = FindTarget(specification.Target, specification.FromClause);
                StringBuilder assignments = new StringBuilder();
                StringBuilder expressions = new StringBuilder();
                for (int i = 0; i < sets.Count; i++)
                {
                    string value = "__v" + i.ToString(CultureInfo.InvariantCulture);
                    assignments.Append(i == 0 ? "" : ", ").Append(ColumnName(sets[i].Column)).Append(" = __s.").Append(value);
                    expressions.Append(", (").Append(translator.Emit(sets[i].NewValue)).Append(") AS ").Append(value);
                }
                sql.Append("UPDATE ").Append(Translator.Quote(target.Table)).Append(" AS __t SET ").Append(assignments);
                sql.Append(" FROM (SELECT ").Append(Translator.Quote(target.RowidOwner)).Append(".rowid AS __rid").Append(expressions);
                sql.Append(" FROM ").Append(FromList(translator, specification.FromClause, target)).Append(' ').Append(translator.Emit(specification.WhereClause));
                sql.Append(") AS __s WHERE __t.rowid = __s.__rid");
            }
            AddRowsAffected(NonQuery(sql.ToString(), translator, scope));
        }

        private static string ColumnName(ColumnReferenceExpression column)
        {
            return Translator.Quote(column.MultiPartIdentifier.Identifiers[column.MultiPartIdentifier.Count - 1].Value);
        }

        private void ExecDelete(DeleteStatement statement, Scope scope)
        {
            DeleteSpecification specification = statement.DeleteSpecification;
            Translator translator = new Translator(statement, scope, false);
            StringBuilder sql = new StringBuilder();
            if (statement.WithCtesAndXmlNamespaces != null) sql.Append(translator.Emit(statement.WithCtesAndXmlNamespaces)).Append(' ');
            if (specification.FromClause == null)
            {
                sql.Append("DELETE FROM ").Append(translator.Emit(specification.Target)).Append(' ').Append(translator.Emit(specification.WhereClause));
            }
            else
            {
                // DELETE FROM T WHERE rowid IN (SELECT A.rowid FROM ... WHERE ...)
                Target target = FindTarget(specification.Target, specification.FromClause);
                sql.Append("DELETE FROM ").Append(Translator.Quote(target.Table)).Append(" WHERE rowid IN (SELECT ").Append(Translator.Quote(target.RowidOwner)).Append(".rowid");
                sql.Append(" FROM ").Append(FromList(translator, specification.FromClause, target)).Append(' ').Append(translator.Emit(specification.WhereClause)).Append(')');
            }
            AddRowsAffected(NonQuery(sql.ToString(), translator, scope));
        }

        // ---- DDL ----

        private void ExecCreateView(CreateViewStatement statement, Scope scope)
        {
            Translator translator = new Translator(statement, scope, false);
            StringBuilder sql = new StringBuilder("CREATE VIEW ").Append(Translator.Quote(statement.SchemaObjectName.BaseIdentifier.Value));
            if (statement.Columns.Count > 0)
            {
                sql.Append(" (");
                for (int i = 0; i < statement.Columns.Count; i++)
                {
                    sql.Append(i == 0 ? "" : ", ").Append(Translator.Quote(statement.Columns[i].Value));
                }
                sql.Append(')');
            }
            sql.Append(" AS ").Append(translator.Emit(statement.SelectStatement));
            NonQuery(sql.ToString(), translator, scope);
        }

        private void ExecDropTable(DropTableStatement statement)
        {
            foreach (SchemaObjectName name in statement.Objects)
            {
                string table = name.BaseIdentifier.Value;
                if (!statement.IsIfExists && !Exists(table))
                {
                    throw new SqlServerException(string.Format("Cannot drop the table '{0}', because it does not exist or you do not have permission.", table));
                }
                NonQuery("DROP TABLE IF EXISTS " + Translator.Quote(table), null, null);
            }
        }

        // ---- procedures and EXEC ----

        private void ExecCreateProcedure(ProcedureStatementBody statement)
        {
            string name = statement.ProcedureReference.Name.BaseIdentifier.Value;
            // Only CREATE is checked for an existing procedure. ALTER of a procedure that does not
            // exist stores it here, where SQL Server fails.
            if (statement.GetType() == typeof(CreateProcedureStatement) && ProcedureText(name) != null)
            {
                throw new SqlServerException(string.Format("There is already an object named '{0}' in the database.", name));
            }
            NonQuery("INSERT OR REPLACE INTO " + ProcedureTable + " (name, definition) VALUES (@p0, @p1)", null, null, name, TypeInference.RawText(statement));
        }

        private string ProcedureText(string name)
        {
            RawResult result = Query("SELECT definition FROM " + ProcedureTable + " WHERE name = @p0", null, null, name);
            return result.Rows.Count == 0 ? null : (string)result.Rows[0][0];
        }

        private ProcedureStatementBody LoadProcedure(string name)
        {
            string text = ProcedureText(name);
            if (text == null) throw new SqlServerException(string.Format("Could not find stored procedure '{0}'.", name));
            lock (ParsedProcedures)
            {
                ProcedureStatementBody procedure;
                if (!ParsedProcedures.TryGetValue(text, out procedure))
                {
                    procedure = (ProcedureStatementBody)Parse(text).Batches[0].Statements[0];
                    ParsedProcedures.Add(text, procedure);
                }
                return procedure;
            }
        }

        private void ExecExecute(ExecuteStatement statement, Scope scope)
        {
            ExecuteSpecification specification = statement.ExecuteSpecification;
            // EXEC @status = proc throws here; SQL Server stores the procedure's return value in
            // the variable.
            if (specification.Variable != null) throw Unsupported(statement);
            if (specification.ExecutableEntity is ExecutableStringList)
            {
                // EXEC ('...' + @x): dynamic SQL, in a scope of its own
                StringBuilder sql = new StringBuilder();
                foreach (ValueExpression part in ((ExecutableStringList)specification.ExecutableEntity).Strings)
                {
                    sql.Append(Convert.ToString(Eval(part, scope), CultureInfo.InvariantCulture));
                }
                RunScript(sql.ToString(), () => new Scope(this));
                return;
            }
            ExecutableProcedureReference reference = specification.ExecutableEntity as ExecutableProcedureReference;
            if (reference == null || reference.ProcedureReference.ProcedureReference == null) throw Unsupported(statement);
            List<Argument> arguments = new List<Argument>();
            foreach (ExecuteParameter parameter in reference.Parameters)
            {
                object value = parameter.ParameterValue is DefaultLiteral ? DefaultArgument : Eval(parameter.ParameterValue, scope);
                arguments.Add(new Argument { Name = parameter.Variable == null ? null : parameter.Variable.Name, Value = value });
            }
            CallProcedure(reference.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value, arguments);
        }

        /// <summary>
        /// Runs a procedure in its own variable scope: arguments by name or position, defaults for the others
        /// </summary>
        private void CallProcedure(string name, List<Argument> arguments)
        {
            ProcedureStatementBody procedure = LoadProcedure(name);
            Scope scope = new Scope(this);
            int positional = 0;
            foreach (Argument argument in arguments)
            {
                if (argument.Name == null)
                {
                    positional++;
                    continue;
                }
                bool known = false;
                foreach (ProcedureParameter parameter in procedure.Parameters)
                {
                    if (string.Equals(ParameterName(parameter), argument.Name, StringComparison.OrdinalIgnoreCase)) known = true;
                }
                if (!known) throw new SqlServerException(string.Format("{0} is not a parameter for procedure {1}.", argument.Name, name));
            }
            if (positional > procedure.Parameters.Count) throw new SqlServerException(string.Format("Procedure or function {0} has too many arguments specified.", name));
            for (int i = 0; i < procedure.Parameters.Count; i++)
            {
                ProcedureParameter parameter = procedure.Parameters[i];
                string parameterName = ParameterName(parameter);
                SqlType type = DeclaredType(parameter.DataType);
                Argument given = i < arguments.Count && arguments[i].Name == null ? arguments[i] : null;
                foreach (Argument argument in arguments)
                {
                    if (argument.Name != null && string.Equals(argument.Name, parameterName, StringComparison.OrdinalIgnoreCase)) given = argument;
                }
                object value;
                if (given != null && given.Value != DefaultArgument)
                {
                    value = type.ToStorage(given.Value);
                }
                else if (parameter.Value != null)
                {
                    value = type.ToStorage(Eval(parameter.Value, scope));
                }
                else
                {
                    throw new SqlServerException(string.Format("Procedure or function '{0}' expects parameter '{1}', which was not supplied.", name, parameterName));
                }
                scope.Declare(parameterName, type, value);
            }
            // Parameter values live only in this scope and are never copied back, so OUTPUT
            // parameters return nothing to the caller, unlike SQL Server.
            RunStatements(procedure.StatementList.Statements, scope);
        }

        private static string ParameterName(ProcedureParameter parameter)
        {
            string name = parameter.VariableName.Value;
            return name.StartsWith("@", StringComparison.Ordinal) ? name : "@" + name;
        }

        // ---- cursors ----

        private Cursor FindCursor(CursorId id)
        {
            Cursor cursor;
            if (!cursors.TryGetValue(id.Name.Value, out cursor)) throw new SqlServerException(string.Format("A cursor with the name '{0}' does not exist.", id.Name.Value));
            return cursor;
        }

        private void ExecFetch(FetchCursorStatement statement, Scope scope)
        {
            // Only FETCH NEXT runs here. FIRST, LAST, PRIOR, ABSOLUTE and RELATIVE, which SQL
            // Server allows on scroll cursors, throw.
            if (statement.FetchType != null && statement.FetchType.Orientation != FetchOrientation.Next && statement.FetchType.Orientation != FetchOrientation.None) throw Unsupported(statement);
            Cursor cursor = FindCursor(statement.Cursor);
            if (cursor.Rows == null) throw new SqlServerException("The cursor is not open.");
            if (cursor.Position >= cursor.Rows.Count)
            {
                fetchStatus = -1;
                return;
            }
            object[] row = cursor.Rows[cursor.Position++];
            if (statement.IntoVariables.Count != row.Length) throw new SqlServerException("Cursorfetch: The number of variables declared in the INTO list must match that of selected columns.");
            for (int i = 0; i < row.Length; i++)
            {
                scope.Assign(statement.IntoVariables[i].Name, row[i]);
            }
            fetchStatus = 0;
        }
    }
}
