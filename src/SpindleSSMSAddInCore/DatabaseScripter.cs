/*
 * Turns a SQL Server database's user tables, views, procedures and functions into CREATE scripts,
 * and runs such scripts back. UserObjects lists objects from the catalog views through Query,
 * which opens a fresh connection for each call. Script takes each listed row and either returns
 * the stored definition or builds a CREATE TABLE from INFORMATION_SCHEMA.COLUMNS. ScriptDatabase
 * writes one file per object into a subfolder chosen by its type. DeployDatabase reads those
 * subfolders back in order and executes each GO-separated batch.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SpindleSSMSAddInCore
{
    public static class DatabaseScripter
    {
        /// <summary>
        /// Indexes 0 to 3 are used by ScriptDatabase's type mapping. DeployDatabase walks the
        /// folders in this order, so tables are created before views, functions and procedures.
        /// </summary>
        private static string[] _folders = { "Tables", "Views", "Functions", "Procedures" };

        public static string ScriptObject(string connStr, string name)
        {
            // Matches the bare name in every schema, and the first row by schema name wins. Null
            // comes back when nothing matches. The name goes in as a string literal, so a ' inside
            // it is doubled.
            return UserObjects(connStr, null, " AND o.name = " + Quote(name)).Select(obj => Script(connStr, null, obj)).FirstOrDefault();
        }

        public static int ScriptDatabase(string connStr, string dbName, string folder)
        {
            List<string[]> objects = UserObjects(connStr, dbName, "");
            foreach (string[] obj in objects)
            {
                // U maps to Tables, V to Views and P to Procedures; the function codes FN, IF and
                // TF fall through to Functions. Files are named schema.name.sql, for example
                // dbo.Orders.sql.
                string dir = Directory.CreateDirectory(Path.Combine(folder, _folders[obj[2] == "U" ? 0 : obj[2] == "V" ? 1 : obj[2] == "P" ? 3 : 2])).FullName;
                File.WriteAllText(Path.Combine(dir, obj[0] + "." + obj[1] + ".sql"), Script(connStr, dbName, obj));
            }
            return objects.Count;
        }

        public static int DeployDatabase(string connStr, string dbName, string folder)
        {
            // Files are sorted by path within each folder. The count returned is files, not
            // batches.
            string[] files = _folders.Select(f => Path.Combine(folder, f)).Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.sql").OrderBy(f => f)).ToArray();
            foreach (string file in files)
            {
                // Splits on lines that hold only GO, in any case, with optional surrounding
                // whitespace, and drops blank batches. Each batch gets its own connection, so SET
                // options don't carry over to the next batch. A failing batch throws and stops the
                // loop, and the batches before it stay applied.
                foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => b.Trim() != ""))
                {
                    Query(connStr, dbName, batch);
                }
            }
            return files.Length;
        }

        private static string Quote(string value, string mark = "'") => mark + value.Replace(mark, mark + mark) + mark;

        private static List<string[]> Query(string connStr, string dbName, string sql)
        {
            // The provider invariant name comes from the SpindleDbProvider app setting, or
            // System.Data.SqlClient when that setting is absent.
            using (DbConnection con = DbProviderFactories.GetFactory(ConfigurationManager.AppSettings["SpindleDbProvider"] ?? "System.Data.SqlClient").CreateConnection())
            {
                con.ConnectionString = connStr;
                con.Open();
                // With a null dbName, the database named in the connection string is used.
                if (dbName != null)
                {
                    con.ChangeDatabase(dbName);
                }
                DbCommand cmd = con.CreateCommand();
                cmd.CommandText = sql;
                DataTable table = new DataTable();
                table.Load(cmd.ExecuteReader());
                // Every value comes back as a trimmed string and DBNull as null. Callers therefore
                // test for null and compare text; for example, the padded type code 'U ' arrives
                // as "U".
                return table.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(value => value is DBNull ? null : value.ToString().Trim()).ToArray()).ToList();
            }
        }

        /// <summary>
        /// Each row holds schema, name, type code and definition. The filter is appended verbatim
        /// after the WHERE conditions, so it must start with AND. Tables have no sys.sql_modules
        /// row, so their definition is null.
        /// </summary>
        private static List<string[]> UserObjects(string connStr, string dbName, string filter) => Query(connStr, dbName, "SELECT s.name, o.name, o.type, m.definition FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id"
                + " LEFT JOIN sys.sql_modules m ON m.object_id = o.object_id WHERE o.is_ms_shipped = 0 AND o.type IN ('U','V','P','FN','IF','TF')"
                + filter + " ORDER BY s.name, o.name");

        private static string Script(string connStr, string dbName, string[] obj)
        {
            // Views, procedures and functions return their stored definition text unchanged.
            if (obj[2] != "U")
            {
                return obj[3];
            }
            // The column row holds name, type, length, nullable, precision and scale. Precision
            // wins over length, so decimal(10,2) gives decimal(10,2). Length -1 gives
            // nvarchar(max), and int has no length, so it gets no brackets. Length is nulled for
            // text, ntext, image and xml so that they get no brackets either.
            IEnumerable<string> columns = Query(connStr, dbName, "SELECT COLUMN_NAME, DATA_TYPE, CASE WHEN DATA_TYPE NOT IN ('text','ntext','image','xml') THEN CHARACTER_MAXIMUM_LENGTH END, IS_NULLABLE,"
                + " CASE WHEN DATA_TYPE IN ('decimal','numeric') THEN NUMERIC_PRECISION END, NUMERIC_SCALE FROM INFORMATION_SCHEMA.COLUMNS"
                + " WHERE TABLE_SCHEMA = " + Quote(obj[0]) + " AND TABLE_NAME = " + Quote(obj[1]) + " ORDER BY ORDINAL_POSITION")
                .Select(c => "    " + Quote(c[0], "\"") + " " + c[1] + (c[4] != null ? "(" + c[4] + "," + c[5] + ")" : c[2] == null ? "" : "(" + (c[2] == "-1" ? "max" : c[2]) + ")") + (c[3] == "YES" ? " NULL" : " NOT NULL"));
            // Only columns and their nullability are scripted. Identifiers are double-quoted with
            // embedded quotes doubled, and lines are joined with CRLF.
            return "CREATE TABLE " + Quote(obj[0], "\"") + "." + Quote(obj[1], "\"") + " (\r\n" + string.Join(",\r\n", columns) + "\r\n)";
        }
    }
}
