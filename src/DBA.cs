using System;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;

namespace BELVIVEL
{
    public static class DBA
    {
        public enum EventType { Error }

        private static string connectionString;

        /// <summary>
        /// By default BELVIVEL.db in the program's folder. Setting another database creates the
        /// schema there too, where it is missing.
        /// </summary>
        public static string SQLiteConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value;
                CreateSchema();
            }
        }

        static DBA()
        {
            SQLiteConnectionString = "Data Source=" + Path.Combine(AppContext.BaseDirectory, "BELVIVEL.db");
        }

        private static void CreateSchema()
        {
            try
            {
                using (var connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    using (var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS LicenceValidate (IdentityName TEXT, LicenceKey TEXT); " +
                        "CREATE TABLE IF NOT EXISTS EventLog (EventType TEXT, Message TEXT, EventTime TEXT)", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("DBA.CreateSchema: " + ex.Message);
            }
        }

        /// <summary>
        /// Callers log from their catch blocks, so this never throws: its own failure goes to
        /// standard error.
        /// </summary>
        public static async Task LogEvent(string eventType, string message)
        {
            try
            {
                var eventData = new { EventType = eventType, Message = message, EventTime = DateTime.Now.ToString("o") };
                await WriteToDatabaseAsync("INSERT INTO EventLog (EventType, Message, EventTime) VALUES (@EventType, @Message, @EventTime)", eventData);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("DBA.LogEvent: " + ex.Message + " (" + eventType + ": " + message + ")");
            }
        }

        /// <summary>
        /// Runs the SQL with each public property of values bound as @Name. Throws on failure.
        /// </summary>
        public static async Task WriteToDatabaseAsync(string sql, object values)
        {
            using (var connection = new SQLiteConnection(SQLiteConnectionString))
            {
                await connection.OpenAsync();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    foreach (var property in values.GetType().GetProperties())
                    {
                        command.Parameters.AddWithValue("@" + property.Name, property.GetValue(values));
                    }
                    await command.ExecuteNonQueryAsync();
                }
            }
        }
    }
}
