// The SQL Server replacement for this project (SQL Server can't be had here; the T-SQL is run on SQLite):
// the T-SQL variables of a batch or of a procedure call, with their declared types.
using System;
using System.Collections.Generic;

namespace SqlServer
{
    internal sealed class Variable
    {
        public SqlType Type;
        public object Value;
    }

    internal sealed class Scope
    {
        private readonly Dictionary<string, Variable> variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        private readonly BatchRunner runner;

        public Scope(BatchRunner runner)
        {
            this.runner = runner;
        }

        public Variable Find(string name)
        {
            Variable variable;
            return variables.TryGetValue(name, out variable) ? variable : null;
        }

        public void Declare(string name, SqlType type, object value)
        {
            Variable variable = Find(name);
            if (variable == null)
            {
                variables.Add(name, new Variable { Type = type, Value = value });
                return;
            }
            variable.Type = type;
            if (value != null) variable.Value = value;
        }

        public void Assign(string name, object value)
        {
            Variable variable = Find(name);
            if (variable == null) throw new SqlServerException(string.Format("Must declare the scalar variable \"{0}\".", name));
            variable.Value = variable.Type.ToStorage(value);
        }

        /// <summary>
        /// The value of a variable or of @@FETCH_STATUS, @@ROWCOUNT, @@TRANCOUNT
        /// </summary>
        public object Value(string name)
        {
            if (name.StartsWith("@@", StringComparison.Ordinal)) return runner.Global(name);
            Variable variable = Find(name);
            if (variable == null) throw new SqlServerException(string.Format("Must declare the scalar variable \"{0}\".", name));
            return variable.Value;
        }
    }
}
