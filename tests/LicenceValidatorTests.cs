/*
 * Tests LicenceValidator against SQLite files that exist for one test each and against closed
 * loopback ports. Every test first points DBA at a new random file, then either seeds it directly
 * through StoreAsync or calls the validator on an empty table. Some tests then read the EventLog
 * rows back to check what was logged. Parallel runs are turned off for the whole assembly, because
 * the tests change static settings in DBA and PLAMain, and two tests running at once would swap
 * each other's database or URL.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BELVIVEL;
using Xunit;

// The tests share DBA's and PLAMain's static settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELVIVEL.Tests
{
    public class LicenceValidatorTests
    {
        public LicenceValidatorTests()
        {
            UseNewDatabase();
        }

        // Each test gets a new database, which DBA gives its schema.
        internal static void UseNewDatabase()
        {
            // The random file name means no test ever sees rows or events written by another test.
            DBA.SQLiteConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port. Stopping the probe releases it, so
        /// an HttpListener can take it, or, when nothing binds it, a connection to it is refused.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        internal static List<string> LoggedEvents()
        {
            var events = new List<string>();
            using (var connection = new SQLiteConnection(DBA.SQLiteConnectionString))
            {
                connection.Open();
                // SQL joins the two columns with one space: "Error" and "ConnectionInternet
                // Function" become "Error ConnectionInternet Function", the exact text the
                // assertions match.
                using (var command = new SQLiteCommand("SELECT EventType || ' ' || Message FROM EventLog", connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        events.Add(reader.GetString(0));
                    }
                }
            }
            return events;
        }

        private static Task StoreAsync(string identityName, string licenceKey)
        {
            // Inserting directly, without the API, stands for a machine that is already activated;
            // the anonymous object's property names match the @ parameters.
            return DBA.WriteToDatabaseAsync("INSERT INTO LicenceValidate (IdentityName, LicenceKey) VALUES (@IdentityName, @LicenceKey)",
                new { IdentityName = identityName, LicenceKey = licenceKey });
        }

        [Fact]
        public async Task ConnectionCheckWithoutInternetIsFalseAndLogged()
        {
            // Passes only where the connection check fails, and then expects an error event in the
            // log.
            Assert.False(await LicenceValidator.CheckInternetConnectionAsync(5000));
            Assert.Contains("Error ConnectionInternet Function", LoggedEvents());
        }

        [Fact]
        public async Task ActivationRefusesStoredNameAndKeyThenAnyStoredRow()
        {
            await StoreAsync("MACHINE-1", "KEY-1");
            // The same name and key as the stored row are refused as already used.
            Assert.StartsWith("This license key has already been used", await LicenceValidator.ValidateAndStoreLicenceAsync("MACHINE-1", "KEY-1"));
            // A different name and key are still refused, because any stored row blocks a further
            // activation.
            Assert.StartsWith("You cannot continue", await LicenceValidator.ValidateAndStoreLicenceAsync("MACHINE-2", "KEY-2"));
        }

        [Fact]
        public async Task ActivationWithUnreachableApiIsNotAvailableAndStoresNothing()
        {
            // Nothing listens on the released port, so the connection is refused, and the test
            // expects "N/A" rather than "API call failed.".
            PLAMain.apiurl = "http://127.0.0.1:" + FreePort() + "/";
            Assert.Equal("N/A", await LicenceValidator.ValidateAndStoreLicenceAsync("MACHINE-1", "KEY-1"));
            Assert.Empty(await LicenceValidator.GetAllLicenceRecordsAsync());
            Assert.Contains(LoggedEvents(), e => e.StartsWith("Error LicenceValidator.ValidateLicenceFromApi: "));
        }

        [Fact]
        public async Task ReadsReturnTheStoredLicence()
        {
            await StoreAsync("MACHINE-1", "KEY-1");
            var record = Assert.Single(await LicenceValidator.GetAllLicenceRecordsAsync());
            // Comparing tuples checks both fields in one assertion.
            Assert.Equal(("MACHINE-1", "KEY-1"), (record.IdentityName, record.LicenceKey));
            Assert.Equal("KEY-1", await LicenceValidator.GetLicenceKeyFromDbAsync());
            Assert.Equal("MACHINE-1", await LicenceValidator.GetMachineKeyFromDbAsync());
        }

        [Fact]
        public async Task ReadsOfAnEmptyTableGiveAnEmptyListAndNull()
        {
            // An empty table gives an empty list rather than null, and both single-value reads
            // give null.
            Assert.Empty(await LicenceValidator.GetAllLicenceRecordsAsync());
            Assert.Null(await LicenceValidator.GetLicenceKeyFromDbAsync());
            Assert.Null(await LicenceValidator.GetMachineKeyFromDbAsync());
        }

        [Fact]
        public async Task ReadsOfADatabaseThatCannotOpenGiveNullAndNotAvailable()
        {
            // The random folder is never created, so the file cannot open. The list read then
            // gives null and the single-value reads give "N/A", which tells this failure apart
            // from an empty table.
            DBA.SQLiteConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "missing", "x.db");
            Assert.Null(await LicenceValidator.GetAllLicenceRecordsAsync());
            Assert.Equal("N/A", await LicenceValidator.GetLicenceKeyFromDbAsync());
            Assert.Equal("N/A", await LicenceValidator.GetMachineKeyFromDbAsync());
        }
    }
}
