// Part of the SQL Server stand-in: runs T-SQL on one in-memory SQLite database. It rewrites the T-SQL
// forms that SQLite lacks (TOP n, ISNULL, N'..', 0x.., (max)), keeps CREATE PROCEDURE bodies, and gives
// each result column the SQL Server type of its declared column type.
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public enum Kind { Int32, Int64, DateTime, Decimal, Double, Binary, String }

    public class Column
    {
        public string Name, BaseTable, BaseColumn;
        public Kind Kind;
        public byte Precision = 18, Scale;
        public bool Key;
    }

    public class Result
    {
        public List<Column> Columns;
        public List<object[]> Rows = new List<object[]>();
        public int Affected = -1;
        public bool BrowseInfo;
    }

    public class Engine
    {
        /// <summary>
        /// All sessions share this one lock, so requests run one at a time and an open transaction
        /// holds it until commit or rollback, blocking every other session. SQL Server runs
        /// sessions concurrently and locks only what they touch.
        /// </summary>
        public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        private readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public Engine()
        {
            db.Open();
            // GETDATE returns text here rather than a datetime as in SQL Server, so a column
            // computed from it reaches the client as a string.
            db.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv));
            // FORMAT takes exactly two arguments and parses every value as a date. SQL Server's
            // FORMAT also formats numbers and takes an optional culture.
            db.CreateFunction("FORMAT", (string value, string format) => value == null ? null : DateTime.Parse(value, Inv).ToString(format, Inv));
        }

        public void RunScript(string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                {
                    Execute(batch, new Dictionary<string, object>());
                }
            }
        }

        public void Exec(string sql)
        {
            using SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        public List<Result> RunProcedure(string name, Dictionary<string, object> parameters)
        {
            name = Regex.Replace(name, @"^(\[?dbo\]?\.)|[\[\]]", "", RegexOptions.IgnoreCase);
            if (!procedures.TryGetValue(name, out string body))
            {
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            }
            return Execute(body, parameters);
        }

        public List<Result> Execute(string sql, Dictionary<string, object> parameters)
        {
            List<Result> results = new List<Result>();
            // A procedure is stored only when AS follows its name directly, so one declaring
            // parameters is not recognised as a procedure, unlike in SQL Server.
            Match proc = Regex.Match(sql, @"^(\s|--[^\n]*)*CREATE\s+PROC(EDURE)?\s+(\[?dbo\]?\.)?\[?(\w+)\]?\s+AS\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (proc.Success)
            {
                procedures[proc.Groups[4].Value] = proc.Groups[5].Value;
                return results;
            }
            // SqlCommandBuilder asks for the columns' base tables and keys: SET FMTONLY ON;<select> SET FMTONLY OFF
            Match fmtOnly = Regex.Match(sql, @"SET\s+FMTONLY\s+ON\s*;(.*)SET\s+FMTONLY\s+OFF", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (fmtOnly.Success)
            {
                Result schema = Run(fmtOnly.Groups[1].Value, parameters);
                schema.Rows.Clear();
                schema.BrowseInfo = true;
                results.Add(schema);
                return results;
            }
            foreach (string statement in SplitStatements(Translate(sql)))
            {
                // SET statements are dropped, so options such as SET NOCOUNT ON have no effect
                // here and row counts are still reported.
                if (!Regex.IsMatch(statement, @"^SET\s", RegexOptions.IgnoreCase))
                {
                    results.Add(Run(statement, parameters));
                }
            }
            return results;
        }

        private Result Run(string statement, Dictionary<string, object> parameters)
        {
            using SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = statement;
            foreach (KeyValuePair<string, object> p in parameters)
            {
                if (statement.Contains(p.Key, StringComparison.OrdinalIgnoreCase))
                {
                    cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                }
            }
            using SqliteDataReader reader = cmd.ExecuteReader();
            Result result = new Result();
            if (reader.FieldCount == 0)
            {
                while (reader.NextResult())
                {
                }
                result.Affected = reader.RecordsAffected;
                return result;
            }
            DataTable schema = reader.GetSchemaTable();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                result.Rows.Add(row);
            }
            result.Columns = new List<Column>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                DataRow info = schema.Rows[i];
                Column col = new Column { Name = reader.GetName(i), BaseTable = info["BaseTableName"] as string, BaseColumn = info["BaseColumnName"] as string };
                string declared = null;
                if (!string.IsNullOrEmpty(col.BaseTable))
                {
                    using SqliteCommand pragma = db.CreateCommand();
                    pragma.CommandText = "SELECT type, pk FROM pragma_table_info(@t) WHERE name = @c COLLATE NOCASE";
                    pragma.Parameters.AddWithValue("@t", col.BaseTable);
                    pragma.Parameters.AddWithValue("@c", col.BaseColumn);
                    using SqliteDataReader r = pragma.ExecuteReader();
                    if (r.Read())
                    {
                        declared = r.GetString(0).ToLowerInvariant();
                        col.Key = r.GetInt64(1) > 0;
                    }
                }
                else
                {
                    col.BaseTable = null;
                }
                SetKind(col, declared, result.Rows.Select(x => x[i]).FirstOrDefault(x => x != DBNull.Value));
                result.Columns.Add(col);
            }
            return result;
        }

        private static void SetKind(Column col, string declared, object sample)
        {
            if (declared == null)
            {
                col.Kind = sample is long ? Kind.Int64 : sample is double ? Kind.Double : sample is byte[] ? Kind.Binary : Kind.String;
            }
            else if (declared.Contains("bigint"))
            {
                col.Kind = Kind.Int64;
            }
            else if (declared.Contains("int") || declared.StartsWith("bit"))
            {
                col.Kind = Kind.Int32;
            }
            else if (declared.Contains("date") || declared.Contains("time"))
            {
                col.Kind = Kind.DateTime;
            }
            else if (declared.StartsWith("decimal") || declared.StartsWith("numeric") || declared.Contains("money"))
            {
                col.Kind = Kind.Decimal;
                Match m = Regex.Match(declared, @"\((\d+)\s*(,\s*(\d+))?\)");
                col.Precision = m.Success ? byte.Parse(m.Groups[1].Value) : (byte)(declared.Contains("money") ? 19 : 18);
                col.Scale = m.Groups[3].Success ? byte.Parse(m.Groups[3].Value) : (byte)(declared.Contains("money") ? 4 : 0);
            }
            else if (declared.Contains("float") || declared.Contains("real") || declared.Contains("double"))
            {
                col.Kind = Kind.Double;
            }
            else if (declared.Contains("binary") || declared.Contains("image") || declared.Contains("blob"))
            {
                col.Kind = Kind.Binary;
            }
            else
            {
                col.Kind = Kind.String;
            }
        }

        /// <summary>The value as the .NET type of its column (DBNull stays DBNull).</summary>
        public static object Convert(Column col, object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return DBNull.Value;
            }
            switch (col.Kind)
            {
                case Kind.Int32: return System.Convert.ToInt32(value, Inv);
                case Kind.Int64: return System.Convert.ToInt64(value, Inv);
                case Kind.DateTime: return value is string s ? DateTime.Parse(s, Inv) : System.Convert.ToDateTime(value, Inv);
                case Kind.Decimal: return System.Convert.ToDecimal(value, Inv);
                case Kind.Double: return System.Convert.ToDouble(value, Inv);
                case Kind.Binary: return value as byte[] ?? Encoding.UTF8.GetBytes(System.Convert.ToString(value, Inv));
                default: return value is byte[] b ? Encoding.UTF8.GetString(b) : System.Convert.ToString(value, Inv);
            }
        }

        /// <summary>T-SQL forms that SQLite lacks, rewritten outside string literals.</summary>
        public static string Translate(string sql)
        {
            string[] parts = Regex.Split(sql, "('(?:[^']|'')*')");
            for (int i = 0; i < parts.Length; i += 2)
            {
                string code = Regex.Replace(parts[i], @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\b0x([0-9a-fA-F]*)", "X'$1'");
                if (i + 1 < parts.Length)
                {
                    code = Regex.Replace(code, @"(?<!\w)N$", "");
                }
                parts[i] = code;
            }
            sql = string.Concat(parts);
            Regex top = new Regex(@"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+", RegexOptions.IgnoreCase);
            for (Match m = top.Match(sql); m.Success; m = top.Match(sql))
            {
                int end = m.Index + m.Length, depth = 0;
                bool quoted = false;
                for (; end < sql.Length; end++)
                {
                    char c = sql[end];
                    if (c == '\'') quoted = !quoted;
                    else if (quoted) continue;
                    else if (c == '(') depth++;
                    else if (c == ')' && depth-- == 0) break;
                    else if (c == ';' && depth == 0) break;
                }
                string body = sql.Substring(m.Index + m.Length, end - m.Index - m.Length).TrimEnd();
                sql = sql.Substring(0, m.Index) + "SELECT " + body + " LIMIT " + m.Groups[1].Value + " " + sql.Substring(end);
            }
            return sql;
        }

        private static IEnumerable<string> SplitStatements(string sql)
        {
            int start = 0;
            bool quoted = false;
            for (int i = 0; i <= sql.Length; i++)
            {
                if (i < sql.Length && sql[i] == '\'') quoted = !quoted;
                if (i == sql.Length || (sql[i] == ';' && !quoted))
                {
                    string statement = sql.Substring(start, i - start).Trim();
                    if (statement.Length > 0) yield return statement;
                    start = i + 1;
                }
            }
        }
    }
}
