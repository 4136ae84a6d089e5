// A stand-in for SQL Server: it serves System.Data.SqlClient over TDS (no TLS) on 127.0.0.1 and runs
// every statement on one SQLite database in memory, after a minimal translation of T-SQL.
// Usage: SqlServer <port> [file.sql ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Ixdalin.Ace.Stubs.SqlServer
{
    /// <summary>
    /// Runs the given T-SQL files, then accepts connections, each served on its own thread.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = int.Parse(args[0], CultureInfo.InvariantCulture);
            var database = new Database();
            for (var i = 1; i < args.Length; i++)
            {
                database.RunFile(args[i]);
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
            while (true)
            {
                var session = new TdsSession(listener.AcceptTcpClient(), database);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// The outcome of one statement: a result set (Columns and Rows) or a count of rows affected.
    /// </summary>
    public class Result
    {
        public List<string> Columns { get; set; }

        public List<string[]> Rows { get; set; }

        public int Count { get; set; }
    }

    /// <summary>
    /// One SQLite database in memory, shared by all connections under a lock. T-SQL is translated
    /// only as far as needed: CREATE SCHEMA becomes an attached database, SELECT TOP n becomes LIMIT n.
    /// </summary>
    public class Database
    {
        private static readonly Regex GoLine = new Regex(@"^[ \t]*GO[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex CreateSchema = new Regex(@"^\s*CREATE\s+SCHEMA\s+\[?(\w+)\]?[\s;]*$", RegexOptions.IgnoreCase);
        private static readonly Regex SelectTop = new Regex(@"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly SqliteConnection _connection = new SqliteConnection("Data Source=:memory:");
        private readonly object _lock = new object();

        public Database()
        {
            _connection.Open();
        }

        /// <summary>
        /// Runs a T-SQL file batch by batch; batches are separated by lines holding only GO.
        /// </summary>
        public void RunFile(string path)
        {
            foreach (var batch in GoLine.Split(File.ReadAllText(path)))
            {
                if (!string.IsNullOrWhiteSpace(batch))
                {
                    Execute(batch, new Dictionary<string, object>());
                }
            }
        }

        /// <summary>
        /// Runs a statement with named parameters ("@name") and returns its results, all values as strings.
        /// </summary>
        public List<Result> Execute(string sql, IDictionary<string, object> parameters)
        {
            var schema = CreateSchema.Match(sql);
            if (schema.Success)
            {
                sql = $"ATTACH DATABASE ':memory:' AS [{schema.Groups[1].Value}]";
            }
            sql = SelectTop.Replace(sql, "SELECT $2 LIMIT $1");

            lock (_lock)
            {
                using (var command = _connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    }

                    var results = new List<Result>();
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                            {
                                continue;
                            }
                            var result = new Result { Columns = new List<string>(), Rows = new List<string[]>() };
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                result.Columns.Add(reader.GetName(i));
                            }
                            while (reader.Read())
                            {
                                var row = new string[reader.FieldCount];
                                for (var i = 0; i < row.Length; i++)
                                {
                                    row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                                }
                                result.Rows.Add(row);
                            }
                            results.Add(result);
                        }
                        while (reader.NextResult());

                        if (results.Count == 0)
                        {
                            results.Add(new Result { Count = Math.Max(reader.RecordsAffected, 0) });
                        }
                    }
                    return results;
                }
            }
        }
    }
}
