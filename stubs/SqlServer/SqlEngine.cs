// Stand-in for SQL Server (a TDS front over SQLite) used by this project's program and tests.
// This file: turning the T-SQL this project uses into SQLite and running it, procedures included.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

/// <summary>An error reported to the client as it is.</summary>
public sealed class StandInException : Exception
{
    public StandInException(string message) : base(message)
    {
    }
}

/// <summary>One statement's columns and rows (null if none), row count (-1 if none) and TDS CurCmd.</summary>
public sealed class StatementResult
{
    public string[] Names;
    public TdsType[] Types;
    public List<object[]> Rows;
    public long Count = -1;
    public int Command;
}

public sealed class SqlEngine : IDisposable
{
    public const int BusyTimeoutSeconds = 5;
    private const string ProcedureTable = "_StandInProcedures";
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

    private static readonly Regex CreateProcedure = new Regex(@"^\s*(?:CREATE|ALTER)\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\s*\.\s*)?\[?(\w+)\]?", Options);
    private static readonly Regex SessionSetting = new Regex(@"\bSET\s+(?:IDENTITY_INSERT\s+[\w\[\].]+|\w+)\s+(?:ON|OFF)\b\s*;?", Options);
    private static readonly Regex SetVariable = new Regex(@"^\s*SET\s+(@\w+)\s*=", Options);
    private static readonly Regex SelectAssign = new Regex(@"^\s*SELECT\s+(?=@\w+\s*=[^=])", Options);
    private static readonly Regex Assignment = new Regex(@"^\s*(@\w+)\s*=\s*(.+)$", Options);
    private static readonly Regex VariableName = new Regex(@"(?<![\w@#$])@\w+", Options);
    private static readonly Regex ParameterDeclaration = new Regex(@"^(@\w+)\s+(?:AS\s+)?\w+(?:\s*\([^)]*\))?(?:\s*=\s*(.+?))?(?:\s+(?:OUT|OUTPUT))?$", Options);
    private static readonly Regex GeneratedName = new Regex(@"^@?Parameter\d+$", Options);
    private static readonly Regex AsKeyword = new Regex(@"\bAS\b", Options);
    private static readonly Regex FromKeyword = new Regex(@"\bFROM\b", Options);
    private static readonly Regex Block = new Regex(@"^\s*BEGIN\b(?!\s+TRAN)(.*)\bEND\s*;?\s*$", Options);
    private static readonly Regex FirstWord = new Regex(@"^\s*(\w+)", Options);

    /// <summary>T-SQL to SQLite, applied in order to the code outside strings and comments.</summary>
    private static readonly KeyValuePair<Regex, string>[] Dialect =
    {
        Rule(@"\b(?:BIG)?INT(?:EGER)?\s+IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?([^,()]*?)\bPRIMARY\s+KEY(?:\s+(?:NON)?CLUSTERED)?", "INTEGER PRIMARY KEY AUTOINCREMENT$1"),
        Rule(@"\bIDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", ""),
        Rule(@"\bGETDATE\s*\(\s*\)", "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))"),
        Rule(@"\bSCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY\b", "last_insert_rowid()"),
        Rule(@"@@ROWCOUNT\b", "changes()"),
        Rule(@"(?:\[dbo\]|\bdbo)\s*\.\s*(?=[\w\[])", ""),
        Rule(@"\b((?:N?VAR)?CHAR)\s*\(\s*MAX\s*\)", "$1"),
        Rule(@"(?<![\w@#$])N(?=')", ""),
        Rule(@"\bISNULL\s*\(", "IFNULL("),
    };

    private readonly SqliteConnection _db;

    public SqlEngine(SqliteConnection db)
    {
        _db = db;
        NonQuery("PRAGMA busy_timeout=" + BusyTimeoutSeconds * 1000 + "; CREATE TABLE IF NOT EXISTS " + ProcedureTable +
                 " (Name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, Definition TEXT NOT NULL)");
    }

    public bool InTransaction { get; private set; }

    public static Dictionary<string, object> NewVariables() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    public void Dispose() => _db.Dispose();

    /// <summary>Takes the write lock at once, so a transaction cannot fail half-way for want of it.</summary>
    public void Begin()
    {
        // A second Begin inside an open transaction is refused by SQLite, whereas SQL Server nests
        // BEGIN TRANSACTION and only raises @@TRANCOUNT.
        NonQuery("BEGIN IMMEDIATE");
        InTransaction = true;
    }

    public void Commit()
    {
        NonQuery("COMMIT");
        InTransaction = false;
    }

    public void Rollback()
    {
        InTransaction = false;
        // A ROLLBACK with no transaction open is passed over silently here, while SQL Server
        // reports error 3903 for a ROLLBACK that has no matching BEGIN TRANSACTION.
        try
        {
            NonQuery("ROLLBACK");
        }
        catch (SqliteException e) when (e.Message.Contains("no transaction is active"))
        {
        }
    }

    /// <summary>A batch (the text between GO lines): a procedure definition, or statements run one by one.</summary>
    public void ExecuteBatch(string batch, Dictionary<string, object> variables, Action<StatementResult> emit)
    {
        if (!CreateProcedure.IsMatch(Mask(batch)))
        {
            RunStatements(batch, variables, emit);
            return;
        }
        Procedure procedure = Procedure.Parse(batch);
        // A definition under a name already stored replaces the old one, even for CREATE, which
        // SQL Server rejects because an object of that name exists; the body is only stored here,
        // so its errors show when it is executed rather than when it is created.
        NonQuery("INSERT OR REPLACE INTO " + ProcedureTable + " (Name, Definition) VALUES (@name, @definition)", procedure.Name, batch.Trim());
    }

    /// <summary>sp_executesql: @stmt, @params, then the statement's parameters by name.</summary>
    public int ExecuteSql(IList<Parameter> arguments, Action<StatementResult> emit)
    {
        Dictionary<string, object> variables = NewVariables();
        // The parameter declaration list in the second argument is never read, so types and OUTPUT
        // markers come only from what the client sends, unlike SQL Server, which checks the passed
        // parameters against that list.
        foreach (Parameter argument in arguments.Skip(2)) variables[VariableKey(argument.Name)] = argument.Value;
        ExecuteBatch((string)arguments[0].Value, variables, emit);
        foreach (Parameter argument in arguments.Skip(2).Where(a => a.Output)) argument.Value = variables[VariableKey(argument.Name)];
        return 0;
    }

    /// <summary>Runs a stored procedure; arguments bind by name, else by position.</summary>
    public int ExecuteProcedure(string name, IList<Parameter> arguments, Action<StatementResult> emit)
    {
        name = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
        var definition = Scalar("SELECT Definition FROM " + ProcedureTable + " WHERE Name = @name", name) as string;
        if (definition == null) throw new StandInException("Could not find stored procedure '" + name + "'.");
        Procedure procedure = Procedure.Parse(definition);

        var bound = new Parameter[procedure.Parameters.Count];
        for (int i = 0; i < arguments.Count; i++)
        {
            // ADO.NET names a parameter added without a name "ParameterN": such a name binds by position too.
            string argumentName = arguments[i].Name;
            int index = procedure.Parameters.FindIndex(p => string.Equals(p.Name, VariableKey(argumentName), StringComparison.OrdinalIgnoreCase));
            if (index < 0 && (argumentName.Length == 0 || GeneratedName.IsMatch(argumentName))) index = i;
            if (index < 0) throw new StandInException(argumentName + " is not a parameter for procedure " + procedure.Name + ".");
            if (index >= bound.Length) throw new StandInException("Procedure or function " + procedure.Name + " has too many arguments specified.");
            bound[index] = arguments[i];
        }

        Dictionary<string, object> variables = NewVariables();
        for (int i = 0; i < bound.Length; i++)
        {
            ProcedureParameter declared = procedure.Parameters[i];
            if (bound[i] == null && declared.Default == null)
                throw new StandInException("Procedure or function '" + procedure.Name + "' expects parameter '" + declared.Name + "', which was not supplied.");
            variables[declared.Name] = bound[i] != null ? bound[i].Value : Evaluate(declared.Default, variables);
        }
        RunStatements(procedure.Body, variables, emit);
        for (int i = 0; i < bound.Length; i++)
            if (bound[i] != null && bound[i].Output) bound[i].Value = variables[procedure.Parameters[i].Name];
        // Gives 0 whatever the body does, since RETURN is not handled here, whereas SQL Server
        // hands back the value of the procedure's RETURN statement.
        return 0;
    }

    /// <summary>Statements split on ';': SET @x = … and SELECT @x = …, … assign; the rest run in SQLite.</summary>
    private void RunStatements(string text, Dictionary<string, object> variables, Action<StatementResult> emit)
    {
        // SET options such as NOCOUNT or IDENTITY_INSERT are blanked out and have no effect here,
        // while SQL Server applies them to the session (NOCOUNT, for one, drops the row counts
        // from DONE tokens).
        foreach (string statement in SplitTopLevel(ReplaceCode(text, SessionSetting, m => " "), ';'))
        {
            string masked = Mask(statement);
            Match match;
            if (masked.Trim().Length == 0) continue;
            if ((match = SetVariable.Match(masked)).Success)
            {
                Assign(new List<string> { match.Groups[1].Value }, "SELECT " + statement.Substring(match.Length), variables);
            }
            else if ((match = SelectAssign.Match(masked)).Success)
            {
                string rest = statement.Substring(match.Length);
                int from = TopLevelIndex(Mask(rest), FromKeyword, 0);
                var names = new List<string>();
                var expressions = new List<string>();
                foreach (string item in SplitTopLevel(from < 0 ? rest : rest.Substring(0, from), ','))
                {
                    Match assignment = Assignment.Match(item);
                    if (!assignment.Success)
                        throw new StandInException("A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
                    names.Add(assignment.Groups[1].Value);
                    expressions.Add(assignment.Groups[2].Value);
                }
                Assign(names, "SELECT " + string.Join(", ", expressions) + " " + (from < 0 ? "" : rest.Substring(from)), variables);
            }
            else
            {
                emit(Execute(statement, variables));
            }
        }
    }

    /// <summary>Runs a query and sets the variables from its last row (no rows: they keep their values).</summary>
    private void Assign(List<string> names, string query, Dictionary<string, object> variables)
    {
        CheckDeclared(names, variables);
        using (SqliteCommand command = Prepare(query, variables))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
                for (int i = 0; i < names.Count; i++) variables[names[i]] = reader.GetValue(i);
        }
    }

    private object Evaluate(string expression, Dictionary<string, object> variables)
    {
        using (SqliteCommand command = Prepare("SELECT " + expression, variables))
            return command.ExecuteScalar() ?? DBNull.Value;
    }

    private StatementResult Execute(string statement, Dictionary<string, object> variables)
    {
        var result = new StatementResult();
        using (SqliteCommand command = Prepare(statement, variables))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            if (reader.FieldCount > 0)
            {
                result.Rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    result.Rows.Add(row);
                }
                result.Names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                result.Types = Enumerable.Range(0, reader.FieldCount).Select(i => TypeOf(reader.GetDataTypeName(i), result.Rows, i)).ToArray();
                result.Count = result.Rows.Count;
                result.Command = 0xC1; // SELECT
            }
            reader.Close();
            // INSERT, DELETE and UPDATE report the rows they changed (DONE_COUNT), so ExecuteNonQuery gives it.
            int changed = Array.IndexOf(new[] { "INSERT", "DELETE", "UPDATE" }, FirstWord.Match(Mask(statement)).Groups[1].Value.ToUpperInvariant());
            if (changed >= 0 && result.Rows == null)
            {
                result.Command = 0xC3 + changed;
                result.Count = reader.RecordsAffected;
            }
        }
        return result;
    }

    /// <summary>A command for the statement in SQLite's dialect, its @variables bound.</summary>
    private SqliteCommand Prepare(string statement, Dictionary<string, object> variables)
    {
        string sql = Dialect.Aggregate(statement, (text, rule) => ReplaceCode(text, rule.Key, m => m.Result(rule.Value)));
        var names = VariableName.Matches(Mask(sql)).Cast<Match>().Select(m => m.Value).Distinct().ToList();
        CheckDeclared(names, variables);
        SqliteCommand command = Command(sql);
        foreach (string name in names) command.Parameters.Add(new SqliteParameter(name, Values.ToSqlite(variables[name])));
        return command;
    }

    /// <summary>The TDS type of a result column: its declared type if the values fit it, else from the values; else nvarchar.</summary>
    public static TdsType TypeOf(string declared, List<object[]> rows, int column)
    {
        string d = (declared ?? "").ToUpperInvariant();
        List<object> values = rows.Select(r => r[column]).Where(v => !(v is DBNull)).ToList();
        bool integers = values.All(v => v is long || v is int || v is short || v is byte || v is bool);
        bool reals = values.All(v => v is double || v is decimal || v is long || v is int);
        int intLength = d.Contains("BIGINT") || values.Any(v => v is long && ((long)v < int.MinValue || (long)v > int.MaxValue)) ? 8 : 4;
        DateTime parsed;
        if (d.Contains("INT") && integers) return new TdsType(TdsType.IntN, intLength);
        if ((d.Contains("BIT") || d.Contains("BOOL")) && integers) return new TdsType(TdsType.BitN, 1);
        if ((d.Contains("DATE") || d.Contains("TIME")) &&
            values.All(v => v is DateTime || (v is string && DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))))
            return new TdsType(TdsType.DateTimeN, 8);
        // Decimal, numeric and money columns go out as float here, where SQL Server sends them in
        // their own decimal and money types with their precision and scale.
        if (new[] { "REAL", "FLOA", "DOUB", "DEC", "NUM", "MONEY" }.Any(d.Contains) && reals) return new TdsType(TdsType.FloatN, 8);
        if (d.Length == 0 && values.Count > 0 && values.All(v => v is long)) return new TdsType(TdsType.IntN, intLength);
        if (d.Length == 0 && values.Any(v => v is double) && reals) return new TdsType(TdsType.FloatN, 8);
        return new TdsType(TdsType.NVarChar, values.All(v => Values.ToText(v).Length <= 4000) ? 8000 : TdsType.Max);
    }

    /// <summary>The text, same length, with strings' and quoted names' insides blanked and comments spaces.</summary>
    public static string Mask(string text)
    {
        char[] c = text.ToCharArray();
        for (int i = 0; i < c.Length; i++)
        {
            if (c[i] == '\'' || c[i] == '"')
            {
                char quote = c[i];
                for (i++; i < c.Length && (c[i] != quote || (i + 1 < c.Length && c[i + 1] == quote)); i++)
                {
                    if (c[i] == quote) c[i++] = '\x01';
                    c[i] = '\x01';
                }
            }
            else if (c[i] == '-' && i + 1 < c.Length && c[i + 1] == '-')
            {
                for (; i < c.Length && c[i] != '\n'; i++) c[i] = ' ';
            }
            else if (c[i] == '/' && i + 1 < c.Length && c[i + 1] == '*')
            {
                int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                for (end = end < 0 ? c.Length : end + 2; i < end; i++) c[i] = ' ';
                i--;
            }
        }
        return new string(c);
    }

    /// <summary>Replaces the matches found in the code (outside strings and comments).</summary>
    private static string ReplaceCode(string text, Regex pattern, Func<Match, string> replacement)
    {
        var result = new StringBuilder();
        int last = 0;
        foreach (Match match in pattern.Matches(Mask(text)))
        {
            result.Append(text, last, match.Index - last).Append(replacement(match));
            last = match.Index + match.Length;
        }
        return result.Append(text, last, text.Length - last).ToString();
    }

    /// <summary>Splits on the separator where it is code and outside parentheses.</summary>
    private static List<string> SplitTopLevel(string text, char separator)
    {
        string masked = Mask(text);
        var parts = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < masked.Length; i++)
        {
            depth += masked[i] == '(' ? 1 : masked[i] == ')' ? -1 : 0;
            if (masked[i] == separator && depth == 0)
            {
                parts.Add(text.Substring(start, i - start));
                start = i + 1;
            }
        }
        parts.Add(text.Substring(start));
        return parts;
    }

    private static int TopLevelIndex(string masked, Regex keyword, int start)
    {
        foreach (Match match in keyword.Matches(masked, start))
            if (masked.Take(match.Index).Count(ch => ch == '(') == masked.Take(match.Index).Count(ch => ch == ')')) return match.Index;
        return -1;
    }

    private static void CheckDeclared(List<string> names, Dictionary<string, object> variables)
    {
        string undeclared = names.FirstOrDefault(n => !variables.ContainsKey(n));
        if (undeclared != null) throw new StandInException("Must declare the scalar variable \"" + undeclared + "\".");
    }

    private static string VariableKey(string name) => "@" + name.TrimStart('@');

    private static KeyValuePair<Regex, string> Rule(string pattern, string replacement) => new KeyValuePair<Regex, string>(new Regex(pattern, Options), replacement);

    /// <summary>A command with parameters @name, @definition… taking the values in order.</summary>
    private SqliteCommand Command(string sql, params object[] values)
    {
        SqliteCommand command = _db.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = BusyTimeoutSeconds;
        string[] names = { "@name", "@definition" };
        for (int i = 0; i < values.Length; i++) command.Parameters.Add(new SqliteParameter(names[i], values[i]));
        return command;
    }

    private object Scalar(string sql, params object[] values)
    {
        using (SqliteCommand command = Command(sql, values))
            return command.ExecuteScalar();
    }

    private void NonQuery(string sql, params object[] values)
    {
        using (SqliteCommand command = Command(sql, values))
            command.ExecuteNonQuery();
    }

    private sealed class ProcedureParameter
    {
        public string Name;
        public string Default;
    }

    /// <summary>CREATE PROCEDURE name @p type [= default] [OUTPUT], … AS body, kept in its own table of the catalog.</summary>
    private sealed class Procedure
    {
        public string Name;
        public string Body;
        public readonly List<ProcedureParameter> Parameters = new List<ProcedureParameter>();

        public static Procedure Parse(string definition)
        {
            string masked = Mask(definition);
            Match head = CreateProcedure.Match(masked);
            int end = head.Index + head.Length;
            int asIndex = TopLevelIndex(masked, AsKeyword, end);
            if (asIndex < 0) throw new StandInException("Incorrect syntax: AS expected in the definition of procedure '" + head.Groups[1].Value + "'.");

            var procedure = new Procedure { Name = head.Groups[1].Value, Body = definition.Substring(asIndex + 2) };
            Match block = Block.Match(Mask(procedure.Body));
            if (block.Success) procedure.Body = procedure.Body.Substring(block.Groups[1].Index, block.Groups[1].Length);

            string list = definition.Substring(end, asIndex - end).Trim();
            if (list.StartsWith("(") && list.EndsWith(")")) list = list.Substring(1, list.Length - 2);
            if (Mask(list).Trim().Length == 0) return procedure;
            foreach (string item in SplitTopLevel(list, ','))
            {
                Match match = ParameterDeclaration.Match(item.Trim());
                if (!match.Success) throw new StandInException("Incorrect syntax near '" + item.Trim() + "' in procedure '" + procedure.Name + "'.");
                procedure.Parameters.Add(new ProcedureParameter { Name = match.Groups[1].Value, Default = match.Groups[2].Success ? match.Groups[2].Value : null });
            }
            return procedure;
        }
    }
}
