// The SQL Server replacement for this project (SQL Server can't be had here; the T-SQL is run on SQLite):
// the SQL Server type of a T-SQL expression where the expression tells it (CAST, literals, COUNT, GETDATE, variables,
// CASE/ISNULL/SUM... from their arguments); null when it does not.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServer
{
    /// <summary>
    /// Infer works recursively, taking types from literals, variables declared in the Scope, the
    /// optional column callback and known function names, and returns null where no type is known.
    /// CASE and COALESCE merge their non-NULL branches through SqlType.Combine.
    /// </summary>
    internal static class TypeInference
    {
        /// <param name="columnType">the type of a column reference, or null when none is known</param>
        public static SqlType Infer(ScalarExpression expression, Scope scope, Func<ColumnReferenceExpression, SqlType> columnType)
        {
            switch (expression)
            {
                case IntegerLiteral literal:
                    long number;
                    bool small = long.TryParse(literal.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number <= int.MaxValue && number >= int.MinValue;
                    // An integer literal outside the int range is typed bigint here, while SQL
                    // Server types it as numeric.
                    return SqlType.Of(small ? SqlKind.Int : SqlKind.BigInt);
                case NumericLiteral literal:
                    string digits = literal.Value.TrimStart('-', '+');
                    int point = digits.IndexOf('.');
                    int scale = point < 0 ? 0 : digits.Length - point - 1;
                    return SqlType.Decimal(Math.Max(digits.Replace(".", "").Length, scale), scale);
                case StringLiteral literal:
                    return SqlType.String(Math.Max(1, literal.Value.Length));
                case VariableReference variable:
                    Variable found = scope.Find(variable.Name);
                    return found == null ? null : found.Type;
                case GlobalVariableExpression global:
                    return SqlType.Of(SqlKind.Int);
                case ColumnReferenceExpression reference:
                    return columnType == null ? null : columnType(reference);
                case ParenthesisExpression parenthesis:
                    return Infer(parenthesis.Expression, scope, columnType);
                case UnaryExpression unary:
                    return Infer(unary.Expression, scope, columnType);
                case BinaryExpression binary:
                    return SqlType.Arithmetic(Operator(binary.BinaryExpressionType), Infer(binary.FirstExpression, scope, columnType), Infer(binary.SecondExpression, scope, columnType));
                case CastCall cast:
                    return CastType(cast.DataType);
                case ConvertCall convert:
                    return CastType(convert.DataType);
                case IdentityFunctionCall identity:
                    // IDENTITY() is typed int whatever type it names, while SQL Server uses the
                    // named type.
                    return SqlType.Of(SqlKind.Int);
                case LeftFunctionCall left:
                    // LEFT and RIGHT give a string of no set length here, while SQL Server bounds
                    // the result by the argument's length.
                    return SqlType.String(-1);
                case RightFunctionCall right:
                    return SqlType.String(-1);
                case SearchedCaseExpression searched:
                    List<ScalarExpression> results = new List<ScalarExpression>();
                    foreach (SearchedWhenClause when in searched.WhenClauses)
                    {
                        results.Add(when.ThenExpression);
                    }
                    results.Add(searched.ElseExpression);
                    return Combine(results, scope, columnType);
                case SimpleCaseExpression simple:
                    List<ScalarExpression> thens = new List<ScalarExpression>();
                    foreach (SimpleWhenClause when in simple.WhenClauses)
                    {
                        thens.Add(when.ThenExpression);
                    }
                    thens.Add(simple.ElseExpression);
                    return Combine(thens, scope, columnType);
                case CoalesceExpression coalesce:
                    return Combine(coalesce.Expressions, scope, columnType);
                case NullIfExpression nullIf:
                    return Infer(nullIf.FirstExpression, scope, columnType);
                case ScalarSubquery subquery:
                    QuerySpecification specification = subquery.QueryExpression as QuerySpecification;
                    if (specification == null || specification.SelectElements.Count != 1) return null;
                    SelectScalarExpression element = specification.SelectElements[0] as SelectScalarExpression;
                    return element == null ? null : Infer(element.Expression, scope, null);
                case FunctionCall function:
                    return FunctionType(function, scope, columnType);
            }
            return null;
        }

        public static SqlType CastType(DataTypeReference dataType)
        {
            SqlType type = SqlType.Parse(dataType.ScriptTokenStream == null ? "" : RawText(dataType));
            if (type != null && type.Kind == SqlKind.String && type.Length == 0) return SqlType.String(30);
            return type;
        }

        public static string RawText(TSqlFragment fragment)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = fragment.FirstTokenIndex; i <= fragment.LastTokenIndex; i++)
            {
                sb.Append(fragment.ScriptTokenStream[i].Text);
            }
            return sb.ToString();
        }

        private static string Operator(BinaryExpressionType type)
        {
            switch (type)
            {
                case BinaryExpressionType.Multiply: return "*";
                case BinaryExpressionType.Divide: return "/";
                case BinaryExpressionType.Add: return "+";
            }
            return "-";
        }

        /// <summary>
        /// The type of results of which one is returned (CASE, COALESCE): NULLs aside, unknown when one is unknown
        /// </summary>
        private static SqlType Combine(IList<ScalarExpression> expressions, Scope scope, Func<ColumnReferenceExpression, SqlType> columnType)
        {
            SqlType result = null;
            foreach (ScalarExpression expression in expressions)
            {
                if (expression == null || expression is NullLiteral) continue;
                SqlType type = Infer(expression, scope, columnType);
                if (type == null) return null;
                result = SqlType.Combine(result, type);
            }
            return result;
        }

        private static SqlType FunctionType(FunctionCall function, Scope scope, Func<ColumnReferenceExpression, SqlType> columnType)
        {
            IList<ScalarExpression> p = function.Parameters;
            SqlType first = p.Count > 0 ? Infer(p[0], scope, columnType) : null;
            switch (function.FunctionName.Value.ToUpperInvariant())
            {
                case "COUNT":
                case "LEN":
                case "OBJECT_ID":
                    return SqlType.Of(SqlKind.Int);
                case "ROW_NUMBER":
                    return SqlType.Of(SqlKind.BigInt);
                case "GETDATE":
                    return SqlType.Of(SqlKind.DateTime);
                case "NEWID":
                    return SqlType.Of(SqlKind.Guid);
                case "SUBSTRING":
                case "REPLACE":
                case "RTRIM":
                case "LTRIM":
                case "UPPER":
                case "LOWER":
                    return SqlType.String(-1);
                case "MIN":
                case "MAX":
                case "ABS":
                case "ROUND":
                    return first;
                case "ISNULL":
                    if (p.Count > 0 && p[0] is NullLiteral) return p.Count > 1 ? Infer(p[1], scope, columnType) : null;
                    return first;
                case "SUM":
                    if (first == null) return null;
                    if (first.Kind == SqlKind.Decimal) return SqlType.Decimal(38, first.Scale);
                    if (first.IsInteger) return SqlType.Of(first.Kind == SqlKind.BigInt ? SqlKind.BigInt : SqlKind.Int);
                    return first;
            }
            return null;
        }
    }
}
