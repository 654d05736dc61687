// Part of the stand-in for the SQL Server of ICG FrontRest (SqlServerStandIn.cs): runs the T-SQL
// batches the program sends on a SQLite file. Rule-based over the shapes of the program's statements,
// not general T-SQL:
// - control flow: IF <cond> <statement> [ELSE <statement>], with EXISTS (…), OBJECT_ID('t') IS NULL,
//   COL_LENGTH('t', 'c') IS NULL and @@ROWCOUNT = 0 as conditions;
// - CREATE TABLE / ALTER TABLE … ADD with SQL Server types (the declared type is kept and decides the
//   TDS type of a result column); text columns get the TSQL collation and a length check;
// - in expressions: TOP n, ISNULL, GETDATE, LEFT, LEN, CAST(… AS nvarchar(…)), APPLOCK_MODE and the
//   table hints WITH (NOLOCK)/(ROWLOCK); CASE, EXISTS, IN, NOT IN, GROUP BY, HAVING, JOIN are SQLite's.
// Text compares ignore case and trailing spaces, as SQL Server's default collation does. Dates are
// kept as 'yyyy-MM-dd HH:mm:ss.fff' local-time text, so they compare as text.
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

enum TdsKind { TinyInt, SmallInt, Int, BigInt, Bit, Decimal, Float, DateTime, NVarChar }

sealed class ResultColumn
{
    public string Name;
    public TdsKind Kind;
    public byte Precision = 38, Scale;
    public bool Max; // nvarchar(max), sent as PLP
}

/// <summary>What one statement gave back: a result set, a row count, or neither.</summary>
sealed class StatementResult
{
    public List<ResultColumn> Columns;
    public List<object[]> Rows = new();
    public long Count;
    public bool HasCount;
    public ushort Command; // TDS CurCmd: 0xC1 SELECT, 0xC3 INSERT, 0xC4 DELETE, 0xC5 UPDATE
}

sealed class TsqlException : Exception
{
    public readonly int Number;
    public TsqlException(int number, string message) : base(message) { Number = number; }
}

sealed class TsqlToSqlite
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    const string Now = "(strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'))";
    static readonly HashSet<string> StatementWords = new(StringComparer.OrdinalIgnoreCase) { "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "CREATE", "ALTER", "DROP" };
    static readonly HashSet<string> TextTypes = new(StringComparer.OrdinalIgnoreCase) { "NVARCHAR", "VARCHAR", "NCHAR", "CHAR", "NTEXT", "TEXT" };

    readonly SqliteConnection _db;
    readonly Dictionary<string, Dictionary<string, string>> _declared = new(StringComparer.OrdinalIgnoreCase);

    public TsqlToSqlite(string path)
    {
        _db = new SqliteConnection("Data Source=" + path);
        _db.Open();
        _db.CreateCollation("TSQL", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Runs one batch. Statements run one at a time under one lock; on an error the
    /// results so far are kept in <paramref name="results"/> and the error is thrown.</summary>
    public void Execute(string batch, IDictionary<string, object> parameters, Func<string, string> appLockMode, List<StatementResult> results)
    {
        var tokens = Tokenize(batch);
        var run = new Run { Params = parameters, AppLockMode = appLockMode, Results = results };
        lock (_db)
        {
            int pos = 0;
            while (pos < tokens.Count)
            {
                if (tokens[pos].Is(";")) { pos++; continue; }
                Exec(ParseStatement(tokens, ref pos), run);
            }
        }
    }

    sealed class Run
    {
        public IDictionary<string, object> Params;
        public Func<string, string> AppLockMode;
        public List<StatementResult> Results;
        public long RowCount;
    }

    // ---------------------------------------------------------------- tokens and statements
    enum Tk { Word, Var, SysVar, Str, Num, Sym }

    readonly record struct Token(Tk Kind, string Text)
    {
        public bool Is(string text) => (Kind == Tk.Word || Kind == Tk.Sym) && string.Equals(Text, text, StringComparison.OrdinalIgnoreCase);
    }

    static List<Token> Tokenize(string s)
    {
        var list = new List<Token>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; continue; }
            int start = i;
            if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; start = i; c = '\''; }
            if (c == '\'')
            {
                i++;
                while (i < s.Length && !(s[i] == '\'' && (i + 1 >= s.Length || s[i + 1] != '\''))) i += s[i] == '\'' ? 2 : 1;
                if (i >= s.Length) throw new TsqlException(105, "Unclosed quotation mark after the character string '" + s.Substring(start + 1) + "'.");
                i++;
                list.Add(new Token(Tk.Str, s.Substring(start, i - start)));
            }
            else if (c == '@')
            {
                i += i + 1 < s.Length && s[i + 1] == '@' ? 2 : 1;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                list.Add(new Token(s[start + 1] == '@' ? Tk.SysVar : Tk.Var, s.Substring(start, i - start)));
            }
            else if (char.IsLetter(c) || c == '_' || c == '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$' || s[i] == '#')) i++;
                list.Add(new Token(Tk.Word, s.Substring(start, i - start)));
            }
            else if (c == '[')
            {
                // A bracketed name ends at the first ']' and is passed on without brackets, so the
                // ']]' escape and names with spaces, which SQL Server accepts inside brackets, are
                // not handled here.
                int e = s.IndexOf(']', i);
                if (e < 0) throw new TsqlException(102, "Incorrect syntax near '['.");
                list.Add(new Token(Tk.Word, s.Substring(i + 1, e - i - 1)));
                i = e + 1;
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                list.Add(new Token(Tk.Num, s.Substring(start, i - start)));
            }
            else
            {
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                int len = two is "<>" or ">=" or "<=" or "!=" ? 2 : 1;
                list.Add(new Token(Tk.Sym, s.Substring(i, len)));
                i += len;
            }
        }
        return list;
    }

    /// <summary>One statement: a plain one (Body) or IF (Condition, Then, Else).</summary>
    sealed class Statement
    {
        public List<Token> Body, Condition;
        public Statement Then, Else;
    }

    static Statement ParseStatement(List<Token> t, ref int pos)
    {
        if (!t[pos].Is("IF")) return new Statement { Body = ReadUntilStatementEnd(t, ref pos, false) };
        pos++;
        var stmt = new Statement { Condition = ReadUntilStatementEnd(t, ref pos, true) };
        if (pos >= t.Count) throw new TsqlException(102, "Incorrect syntax near the end of the batch.");
        stmt.Then = ParseStatement(t, ref pos);
        if (pos < t.Count && t[pos].Is("ELSE"))
        {
            pos++;
            stmt.Else = ParseStatement(t, ref pos);
        }
        return stmt;
    }

    /// <summary>Reads up to a top-level ';' (consumed), ELSE, or the next statement's first word.</summary>
    static List<Token> ReadUntilStatementEnd(List<Token> t, ref int pos, bool condition)
    {
        int start = pos, depth = 0, cases = 0;
        for (; pos < t.Count; pos++)
        {
            var tok = t[pos];
            if (depth == 0 && cases == 0)
            {
                if (tok.Is(";")) { pos++; return t.GetRange(start, pos - 1 - start); }
                if (tok.Is("ELSE") || ((pos > start || condition) && tok.Kind == Tk.Word && StatementWords.Contains(tok.Text))) break;
            }
            if (tok.Is("(")) depth++;
            else if (tok.Is(")")) depth--;
            else if (tok.Is("CASE")) cases++;
            else if (tok.Is("END") && cases > 0) cases--;
        }
        return t.GetRange(start, pos - start);
    }

    void Exec(Statement stmt, Run run)
    {
        if (stmt.Condition != null)
        {
            var cond = Translate(stmt.Condition, 0, stmt.Condition.Count, run, out var names);
            using var cmd = Command("SELECT CASE WHEN " + cond + " THEN 1 ELSE 0 END", names, run);
            bool holds;
            try { holds = Convert.ToInt64(cmd.ExecuteScalar()) == 1; }
            catch (SqliteException ex) { throw ToSqlError(ex); }
            var branch = holds ? stmt.Then : stmt.Else;
            if (branch != null) Exec(branch, run);
            return;
        }
        var body = stmt.Body;
        if (body.Count == 0) return;
        // Only statements that open with CREATE, ALTER, SELECT, INSERT, UPDATE, DELETE or DROP run
        // here, besides IF; any other opening word, such as DECLARE, SET, BEGIN, EXEC or WITH, is
        // refused with error 102, where SQL Server would run it.
        string first = body[0].Text.ToUpperInvariant();
        if (first is "CREATE" or "ALTER")
        {
            NonQuery(TranslateDefinition(body), new List<string>(), run);
            _declared.Clear();
            run.Results.Add(new StatementResult());
        }
        else if (first == "SELECT")
        {
            var sql = Translate(body, 0, body.Count, run, out var names);
            var result = Query(sql, names, run);
            run.RowCount = result.Count;
            run.Results.Add(result);
        }
        else if (first is "INSERT" or "UPDATE" or "DELETE" or "DROP")
        {
            var sql = Translate(body, 0, body.Count, run, out var names);
            long count = NonQuery(sql, names, run);
            run.RowCount = count;
            run.Results.Add(new StatementResult
            {
                Count = count,
                HasCount = first != "DROP",
                Command = first switch { "INSERT" => (ushort)0xC3, "DELETE" => (ushort)0xC4, "UPDATE" => (ushort)0xC5, _ => (ushort)0 }
            });
        }
        else throw new TsqlException(102, "Incorrect syntax near '" + body[0].Text + "'.");
    }

    // ---------------------------------------------------------------- translation
    /// <summary>Translates tokens [from, to) into SQLite; names gets every @parameter used.</summary>
    string Translate(List<Token> t, int from, int to, Run run, out List<string> names)
    {
        names = new List<string>();
        return Translate(t, from, to, run, names);
    }

    string Translate(List<Token> t, int from, int to, Run run, List<string> names)
    {
        var sb = new StringBuilder();
        string limit = null;
        int depth = 0;
        for (int k = from; k < to; k++)
        {
            var tok = t[k];
            if (tok.Is("(")) depth++;
            else if (tok.Is(")")) depth--;
            if (tok.Is("WITH") && k + 2 < to && t[k + 1].Is("(") && t[k + 2].Text.ToUpperInvariant() is "NOLOCK" or "ROWLOCK" or "UPDLOCK" or "HOLDLOCK" or "READPAST")
            {
                k = Close(t, k + 1, to);
                continue;
            }
            // Only TOP followed by a single token (a number or a variable) becomes LIMIT; SQL
            // Server also accepts TOP (n), TOP n PERCENT and WITH TIES, which this code does not
            // translate.
            if (tok.Is("TOP") && depth == 0 && k > from && t[k - 1].Is("SELECT") && k + 1 < to)
            {
                limit = t[++k].Text;
                continue;
            }
            if (tok.Kind == Tk.Word && k + 1 < to && t[k + 1].Is("("))
            {
                int close = Close(t, k + 1, to);
                var rawArgs = new List<(int From, int To)>();
                for (int a = k + 2, d = 0, s = k + 2; a <= close; a++)
                {
                    if (a == close || (d == 0 && t[a].Is(","))) { if (a > s) rawArgs.Add((s, a)); s = a + 1; }
                    else if (t[a].Is("(")) d++;
                    else if (t[a].Is(")")) d--;
                }
                string special = Function(tok.Text.ToUpperInvariant(), t, rawArgs, run, names);
                if (special != null)
                {
                    sb.Append(special).Append(' ');
                    k = close;
                    continue;
                }
            }
            if (tok.Kind == Tk.SysVar)
            {
                // Only @@ROWCOUNT is supported; any other system variable, such as @@IDENTITY or
                // @@ERROR, is refused with error 137 here, though SQL Server supplies it. The
                // count is the one kept in Run, starting at 0 for each batch.
                if (!tok.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)) throw new TsqlException(137, "Unsupported " + tok.Text);
                sb.Append(run.RowCount.ToString(CultureInfo.InvariantCulture)).Append(' ');
                continue;
            }
            if (tok.Kind == Tk.Var && !names.Contains(tok.Text)) names.Add(tok.Text);
            sb.Append(tok.Text).Append(' ');
        }
        if (limit != null) sb.Append("LIMIT ").Append(limit);
        return sb.ToString().TrimEnd();
    }

    /// <summary>The SQLite form of a T-SQL function call, or null to keep the call as it is.</summary>
    string Function(string name, List<Token> t, List<(int From, int To)> args, Run run, List<string> names)
    {
        string Arg(int i) => Translate(t, args[i].From, args[i].To, run, names);
        string Literal(int i)
        {
            var tok = t[args[i].From];
            if (tok.Kind == Tk.Var) return run.Params.TryGetValue(tok.Text, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
            return tok.Kind == Tk.Str ? tok.Text.Substring(1, tok.Text.Length - 2).Replace("''", "'") : tok.Text;
        }
        static string Quote(string s) => "'" + s.Replace("'", "''") + "'";
        switch (name)
        {
            // ifnull returns the replacement as it is, whereas SQL Server's ISNULL gives the
            // result the type of its first argument and so can shorten a longer replacement.
            case "ISNULL": return "(ifnull(" + Arg(0) + ", " + Arg(1) + ") COLLATE TSQL)";
            case "LEN": return "length(rtrim(" + Arg(0) + "))";
            case "LEFT": return "(substr(" + Arg(0) + ", 1, " + Arg(1) + ") COLLATE TSQL)";
            // The time is local time to the millisecond; SQL Server's datetime from GETDATE is
            // rounded to steps of about 3 milliseconds.
            case "GETDATE": return Now;
            case "CAST":
                // A CAST to a text type is dropped and the inner expression kept, so the length in
                // the type is not applied and a number stays a number; SQL Server cuts the value
                // to that length and returns text. A CAST to any other type is passed to SQLite as
                // written.
                int asAt = Enumerable.Range(args[0].From, args[0].To - args[0].From).Last(i => t[i].Is("AS"));
                if (TextTypes.Contains(t[asAt + 1].Text)) return "(" + Translate(t, args[0].From, asAt, run, names) + ")";
                return null;
            case "OBJECT_ID":
                // Gives 1 for an existing table and NULL otherwise, which is enough for IS NULL
                // tests; SQL Server's OBJECT_ID returns the object's id and finds views,
                // procedures and other objects as well as tables. Any schema prefix is dropped.
                return "(SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = " + Quote(Literal(0).Split('.').Last()) + " COLLATE NOCASE)";
            case "COL_LENGTH":
                // Gives 1 when the column exists and NULL otherwise, while SQL Server's COL_LENGTH
                // returns the column's length in bytes.
                return "(SELECT 1 FROM pragma_table_info(" + Quote(Literal(0).Split('.').Last()) + ") WHERE name = " + Quote(Literal(1)) + " COLLATE NOCASE)";
            case "APPLOCK_MODE":
                // Only the second argument, the resource name, is used; SQL Server's APPLOCK_MODE
                // also takes a database principal and a lock owner, and those are ignored here.
                return Quote(run.AppLockMode(Literal(1) ?? string.Empty));
            default: return null;
        }
    }

    static int Close(List<Token> t, int open, int to)
    {
        for (int k = open, depth = 0; k < to; k++)
        {
            if (t[k].Is("(")) depth++;
            else if (t[k].Is(")") && --depth == 0) return k;
        }
        throw new TsqlException(102, "Incorrect syntax: missing ')'.");
    }

    /// <summary>CREATE TABLE and ALTER TABLE … ADD: text columns get the TSQL collation and a length
    /// check (SQL Server refuses values longer than the column), NVARCHAR(MAX) becomes NVARCHAR(-1)
    /// so the declared type stays readable, GETDATE() defaults become SQLite's.</summary>
    static string TranslateDefinition(List<Token> t)
    {
        var sb = new StringBuilder();
        int depth = 0;
        bool alter = t[0].Is("ALTER");
        for (int k = 0; k < t.Count; k++)
        {
            var tok = t[k];
            if (tok.Is("(")) depth++;
            else if (tok.Is(")")) depth--;
            if (alter && tok.Is("ADD") && !t[k + 1].Is("COLUMN")) { sb.Append("ADD COLUMN "); continue; }
            if (tok.Is("GETDATE") && k + 2 < t.Count && t[k + 1].Is("(") && t[k + 2].Is(")")) { sb.Append(Now).Append(' '); k += 2; continue; }
            bool columnType = tok.Kind == Tk.Word && TextTypes.Contains(tok.Text) && k > 0 && t[k - 1].Kind == Tk.Word
                && (alter ? depth == 0 : depth == 1);
            if (!columnType) { sb.Append(tok.Text).Append(' '); continue; }
            string column = t[k - 1].Text, size = null;
            if (k + 3 < t.Count && t[k + 1].Is("(") && t[k + 3].Is(")"))
            {
                size = t[k + 2].Is("MAX") ? "-1" : t[k + 2].Text;
                k += 3;
            }
            sb.Append(tok.Text).Append(size == null ? "" : "(" + size + ")").Append(" COLLATE TSQL ");
            if (size != null && size != "-1")
                sb.Append("CONSTRAINT TRUNCATION_" + column + " CHECK (length(" + column + ") <= " + size + ") ");
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------- running on SQLite
    SqliteCommand Command(string sql, List<string> names, Run run)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var name in names)
        {
            if (!run.Params.TryGetValue(name, out var value))
                throw new TsqlException(137, "Must declare the scalar variable \"" + name + "\".");
            cmd.Parameters.AddWithValue(name, ToSqlite(value));
        }
        return cmd;
    }

    long NonQuery(string sql, List<string> names, Run run)
    {
        using var cmd = Command(sql, names, run);
        try { return cmd.ExecuteNonQuery(); }
        catch (SqliteException ex) { throw ToSqlError(ex); }
    }

    StatementResult Query(string sql, List<string> names, Run run)
    {
        using var cmd = Command(sql, names, run);
        var result = new StatementResult { Columns = new List<ResultColumn>(), HasCount = true, Command = 0xC1 };
        DataTable schema;
        try
        {
            using var reader = cmd.ExecuteReader();
            schema = reader.GetSchemaTable();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                result.Rows.Add(row);
            }
            for (int i = 0; i < reader.FieldCount; i++) result.Columns.Add(new ResultColumn { Name = reader.GetName(i) });
        }
        catch (SqliteException ex) { throw ToSqlError(ex); }
        for (int i = 0; i < result.Columns.Count; i++)
        {
            var col = result.Columns[i];
            var table = schema.Rows[i]["BaseTableName"] as string;
            var column = schema.Rows[i]["BaseColumnName"] as string;
            string declared = table == null || column == null ? null : DeclaredType(table, column);
            if (declared != null) SetKind(col, declared);
            else SetKindFromValues(col, result.Rows, i);
            foreach (var row in result.Rows) row[i] = FromSqlite(col, row[i]);
            if (col.Kind == TdsKind.NVarChar) col.Max = result.Rows.Any(r => r[i] is string s && s.Length > 4000);
        }
        result.Count = result.Rows.Count;
        return result;
    }

    string DeclaredType(string table, string column)
    {
        if (!_declared.TryGetValue(table, out var columns))
        {
            columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT name, type FROM pragma_table_info($t)";
            cmd.Parameters.AddWithValue("$t", table);
            using var r = cmd.ExecuteReader();
            while (r.Read()) columns[r.GetString(0)] = r.GetString(1);
            _declared[table] = columns;
        }
        return columns.TryGetValue(column, out var type) && type.Length > 0 ? type : null;
    }

    static void SetKind(ResultColumn col, string declared)
    {
        string type = declared.ToUpperInvariant();
        string word = type.Split('(')[0].Trim();
        col.Kind = word switch
        {
            "TINYINT" => TdsKind.TinyInt,
            "SMALLINT" => TdsKind.SmallInt,
            "INT" or "INTEGER" => TdsKind.Int,
            "BIGINT" => TdsKind.BigInt,
            "BIT" => TdsKind.Bit,
            "DECIMAL" or "NUMERIC" or "MONEY" => TdsKind.Decimal,
            "FLOAT" or "REAL" => TdsKind.Float,
            "DATETIME" or "SMALLDATETIME" or "DATE" or "DATETIME2" => TdsKind.DateTime,
            _ => TdsKind.NVarChar
        };
        if (col.Kind != TdsKind.Decimal) return;
        var size = type.Contains('(') ? type.Split('(', ')')[1].Split(',') : new[] { word == "MONEY" ? "19" : "18", word == "MONEY" ? "4" : "0" };
        col.Precision = byte.Parse(size[0].Trim(), CultureInfo.InvariantCulture);
        col.Scale = size.Length > 1 ? byte.Parse(size[1].Trim(), CultureInfo.InvariantCulture) : (byte)0;
    }

    /// <summary>An expression column (COUNT(*), CASE, MIN(date), APPLOCK_MODE) has no declared
    /// type: its values decide it.</summary>
    static void SetKindFromValues(ResultColumn col, List<object[]> rows, int i)
    {
        var values = rows.Select(r => r[i]).Where(v => v != null && v != DBNull.Value).ToList();
        col.Kind = values.FirstOrDefault() switch
        {
            long => values.All(v => v is long l && l >= int.MinValue && l <= int.MaxValue) ? TdsKind.Int : TdsKind.BigInt,
            double => TdsKind.Float,
            string => values.All(v => v is string s && TryParseDate(s, out _)) ? TdsKind.DateTime : TdsKind.NVarChar,
            _ => TdsKind.NVarChar
        };
    }

    static object FromSqlite(ResultColumn col, object v)
    {
        if (v == null || v == DBNull.Value) return null;
        var inv = CultureInfo.InvariantCulture;
        switch (col.Kind)
        {
            case TdsKind.TinyInt: case TdsKind.SmallInt: case TdsKind.Int: case TdsKind.BigInt: return Convert.ToInt64(v, inv);
            case TdsKind.Bit: return Convert.ToInt64(v, inv) != 0;
            case TdsKind.Decimal: return Math.Round(Convert.ToDecimal(v, inv), col.Scale, MidpointRounding.AwayFromZero);
            case TdsKind.Float: return Convert.ToDouble(v, inv);
            case TdsKind.DateTime:
                if (v is string s && TryParseDate(s, out var d)) return d;
                throw new TsqlException(241, "Conversion failed when converting date and/or time from character string.");
            default: return v as string ?? Convert.ToString(v, inv);
        }
    }

    static bool TryParseDate(string s, out DateTime d) =>
        DateTime.TryParseExact(s, new[] { DateFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    /// <summary>
    /// A decimal is stored as a double, so digits beyond a double's precision are lost, where SQL
    /// Server's decimal keeps up to 38 exact digits. Query later rounds such values back to the
    /// declared scale.
    /// </summary>
    static object ToSqlite(object v) => v switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        byte or short or int or long => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        decimal m => (double)m,
        DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
        Guid g => g.ToString(),
        _ => v
    };

    static TsqlException ToSqlError(SqliteException ex)
    {
        string m = ex.Message;
        int at = m.IndexOf("no such table: ", StringComparison.Ordinal);
        if (at >= 0) return new TsqlException(208, "Invalid object name '" + m.Substring(at + 15).TrimEnd('.', '\'') + "'.");
        at = m.IndexOf("no such column: ", StringComparison.Ordinal);
        if (at >= 0) return new TsqlException(207, "Invalid column name '" + m.Substring(at + 16).TrimEnd('.', '\'') + "'.");
        if (m.Contains("CHECK constraint failed: TRUNCATION_")) return new TsqlException(8152, "String or binary data would be truncated.");
        if (m.Contains("UNIQUE constraint failed")) return new TsqlException(2627, "Violation of PRIMARY KEY constraint. Cannot insert duplicate key. (" + m + ")");
        if (m.Contains("NOT NULL constraint failed")) return new TsqlException(515, "Cannot insert the value NULL into column. (" + m + ")");
        if (m.Contains("syntax error")) return new TsqlException(102, "Incorrect syntax. (" + m + ")");
        return new TsqlException(50000, m);
    }
}
