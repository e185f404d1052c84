/*
 * Gives the tests direct access to the site's own PostgreSQL database. The connection string is
 * read from the site's Web.config, Scalar runs one statement on a new connection, and Reset and
 * Insert are built on Scalar to empty the tables and add rows.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Npgsql;

namespace timetrack.tests
{
    /// <summary>The site's PostgreSQL database: emptied and filled with the rows each test needs.</summary>
    public static class Db
    {
        /// <summary>
        /// Takes the first add element named TimeTrack; First throws if Web.config has none.
        /// </summary>
        public static readonly string ConnectionString = XDocument
            .Load(System.IO.Path.Combine(Web.PortalClient.SitePath, "Web.config"))
            .Descendants("add").First(x => (string)x.Attribute("name") == "TimeTrack").Attribute("connectionString").Value;

        /// <summary>
        /// n fills the last twelve digits, so Id(11) ends in 000000000011 and small numbers give
        /// stable keys that tests can rebuild.
        /// </summary>
        public static Guid Id(int n) => new Guid($"00000000-0000-0000-0000-{n:D12}");

        public static long Scalar(string sql, params (string name, object value)[] parameters)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                foreach (var (name, value) in parameters)
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                connection.Open();
                // A statement that returns no row gives null here, which becomes 0.
                return Convert.ToInt64(command.ExecuteScalar() ?? 0);
            }
        }

        /// <summary>
        /// TRUNCATE returns no value, so the trailing SELECT 0 gives Scalar one to convert.
        /// </summary>
        public static void Reset() => Scalar(
            "TRUNCATE users, department, employee, type_extra_hours, extra_hour, work_resume, absence_reason, absence, vacation, " +
            "schedule, parameters, system_audit, export_model_group, export_model, export_model_field; SELECT 0");

        /// <summary>Inserts one row; the anonymous object's members name the columns.</summary>
        public static void Insert(string table, object row)
        {
            var properties = row.GetType().GetProperties();
            // Each property name becomes both a column name and a parameter name; the table name
            // goes into the SQL text as given.
            var sql = $"INSERT INTO {table} ({string.Join(", ", properties.Select(p => p.Name))}) " +
                      $"VALUES ({string.Join(", ", properties.Select(p => "@" + p.Name))})";
            Scalar(sql, properties.Select(p => (p.Name, p.GetValue(row))).ToArray());
        }
    }
}
