using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BELVIVEL.Model;
using Newtonsoft.Json;
using System.Threading;

namespace BELVIVEL
{
    public static class LicenceValidator
    {
        /// <summary>
        /// Any status outside 2xx counts as offline as well, so a reachable portal that answers
        /// with an error also yields false.
        /// </summary>
        public static async Task<bool> CheckInternetConnectionAsync(int timeoutMilliseconds = 10000)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // Set timeout for the internet connection check
                    client.Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    // Create cancellation token for timeout
                    CancellationTokenSource cts = new CancellationTokenSource(timeoutMilliseconds);

                    // The client timeout and the cancellation token use the same limit, so
                    // whichever fires first ends the request and it lands in the catch below.
                    HttpResponseMessage response = await client.GetAsync("https://licensing-portal.example", cts.Token);
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                // If the request fails (timeout, no internet, etc.), a message will be logged and return false
                await DBA.LogEvent(DBA.EventType.Error.ToString(), "ConnectionInternet Function");
                return false; // No internet connection
            }
        }
        /// <summary>
        /// Returns a message for the user rather than a status code. Its callers can only tell the
        /// outcomes apart by this text.
        /// </summary>
        public static async Task<string> ValidateAndStoreLicenceAsync(string identityName, string licenceKey)
        {
            try
            {
                // Check if identityName and licenceKey already exist (don't add to database)
                bool exists = await CheckLicenceExistsAsync(identityName, licenceKey);
                // This runs before the any-record check so that re-entering the same machine name
                // and key gets its own message instead of the generic one.
                if (exists == true)
                {
                    return "This license key has already been used for licensing. To re-license, please delete the existing license and request the remote license owner to remove the license assigned to this machine on the licensing-portal.example web platform.";
                }

                // If there are no records of any kind, it means that the device has never been previously registered.
                bool IfAnyRecords = await CheckIfAnyRecordExistsAsync();
                // Only one licence row is kept per database. Any existing row blocks activation,
                // whatever its name or key.
                if (IfAnyRecords == true)
                {
                    return "You cannot continue the new licensing process without deleting your current license information.";
                }

                // Validate the license against the licencing API.
                string apiResult = await ValidateLicenceFromApi(identityName, licenceKey);

                // If the API returns "S" (Success), store the licence data in the database
                if (apiResult == "S") // Success in registering licence
                {
                    // Insert new records
                    await InsertLicenceAsync(identityName, licenceKey);
                    return "The license has been successfully registered. Please restart the program. "; // Successfully registered
                }
                else if (apiResult == "L")
                {
                    return "Invalid And Expired License Key"; // Invalid And Expired License Key
                }
                else if (apiResult == "V")
                {
                    return "This license is being used by another machine."; // License Assigned Already
                }
                else if (apiResult == "A") // Client machine not yet accepted
                {
                    return "Accept the client machine via licensing-portal.example";
                }
                else if (apiResult == "E") // Error registering licence
                {
                    return "An error occurred during licensing."; // Error registering
                }
                // The API method's own texts, such as "API call failed." or "N/A", reach the user
                // unchanged.
                return apiResult; // Error registering
            }
            catch (Exception ex)
            {
                // If there is a problem with validation, log the issue and return an error message
                // Log to database
                await DBA.LogEvent(DBA.EventType.Error.ToString(), "LicenceValidator.ValidateAndStoreLicenceAsync: " + ex.Message);
                return "License verification error: " + ex.Message;
            }
        }

        /// <summary>
        /// A database error is logged and reported as "not found", so activation then goes on to
        /// the next check.
        /// </summary>
        private static async Task<bool> CheckLicenceExistsAsync(string identityName, string licenceKey)
        {
            try
            {
                // Check if the licence data already exists in the database
                string query = "SELECT COUNT(*) FROM LicenceValidate WHERE IdentityName = @IdentityName AND LicenceKey = @LicenceKey";
                using (var connection = new SQLiteConnection(DBA.SQLiteConnectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new SQLiteCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@IdentityName", identityName);
                        command.Parameters.AddWithValue("@LicenceKey", licenceKey);
                        var result = await command.ExecuteScalarAsync();
                        // COUNT(*) comes back as a 64-bit integer, which Convert.ToInt32 narrows
                        // to compare with zero.
                        return Convert.ToInt32(result) > 0; // If count > 0, record exists
                    }
                }
            }
            catch (Exception ex)
            {
                // Log error and return false in case of failure
                // Log to database
                await DBA.LogEvent(DBA.EventType.Error.ToString(), "LicenceValidator.CheckLicenceExistsAsync: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Like the check above, a failed query counts as an empty table and does not block
        /// activation.
        /// </summary>
        private static async Task<bool> CheckIfAnyRecordExistsAsync()
        {
            try
            {
                // Check if any licence record exists in the database
                string query = "SELECT COUNT(*) FROM LicenceValidate";
                using (var connection = new SQLiteConnection(DBA.SQLiteConnectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new SQLiteCommand(query, connection))
                    {
                        var result = await command.ExecuteScalarAsync();
                        return Convert.ToInt32(result) > 0; // If count > 0, record exists
                    }
                }
            }
            catch (Exception ex)
            {
                // Log error and return false in case of failure
                // Log to database
                await DBA.LogEvent(DBA.EventType.Error.ToString(), "LicenceValidator.CheckIfAnyRecordExistsAsync: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// An empty table gives an empty list, and a failed read gives null, so callers must handle
        /// both.
        /// </summary>
        public static async Task<List<LicenceRecord>> GetAllLicenceRecordsAsync()
        {
            try
            {
                string query = "SELECT IdentityName, LicenceKey FROM LicenceValidate";
                List<LicenceRecord> records = new List<LicenceRecord>();
                using (var connection = new SQLiteConnection(DBA.SQLiteConnectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new SQLiteCommand(query, connection))
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var record = new LicenceRecord
                            {
                                IdentityName = reader["IdentityName"].ToString(),
                                LicenceKey = reader["LicenceKey"].ToString()
                            };
                            records.Add(record);
                        }
                    }
                }
                return records;
            }
            catch (Exception ex)
            {
                // Log to database
                await DBA.LogEvent(DBA.EventType.Error.ToString(), "LicenceValidator.GetAllLicenceAsync: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns one of "S", "V", "L", "A" or "E" when the server answers with a 2xx status.
        /// Otherwise it returns "API call failed." for a non-success status or "N/A" when an
        /// exception is thrown.
        /// </summary>
        public static async Task<string> ValidateLicenceFromApi(string identityName, string licenceKey)
        {
            string globalIp = PLAMain.globalIp;
            string HmacSHA256Key = "YOUR_HMAC_SECRET_KEY"; // Secret Key
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var requestData = new LicenceRequest
                    {
                        MachineName = identityName,
                        LicenceKey = licenceKey,
                        GlobalIp = globalIp
                    };

                    // The signature is computed over this exact string, and the same string is
                    // sent as the body. Serialising again, or changing the field order, would give
                    // a body that no longer matches the header.
                    string json = JsonConvert.SerializeObject(requestData);
                    // The header carries an HMAC-SHA256 of the JSON body, so the server can check
                    // that the body arrived unchanged.
                    string Content = BLL.ComputeHmacSHA256(json, HmacSHA256Key);

                    var request = new HttpRequestMessage(HttpMethod.Post, PLAMain.apiurl + "api/licence/register")
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    };

                    // The header name "HashedData" has to match what the server reads.
                    request.Headers.Add("HashedData", Content);
                    var response = await client.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        var apiResponse = JsonConvert.DeserializeObject<ApiResponse>(responseContent);
                        // A null or unparseable body makes apiResponse null, and that case falls
                        // through to the default "E".
                        switch (apiResponse?.Result)
                        {
                            case "S": // Success
                                return "S";
                            case "V": // Error, Device already has a registered license key.
                                return "V";
                            case "L": // Error: Invalid and expired license key.
                                return "L";
                            case "A": // Error: Accept the client's machine from the API subscriber area..
                                return "A";
                            case "E": // Error registering licence
                                return "E";
                            // Any code the client does not know is reported as a registration
                            // error and is not passed on.
                            default:
                                return "E"; // Unknown result, return an error
                        }
                    }
                    else
                    {
                        // Log error to the database
                        await DBA.LogEvent(DBA.EventType.Error.ToString(), "LicenceValidator.ValidateLicenceFromApi: API call failed.");
                        // This text is passed through ValidateAndStoreLicenceAsync to the user.
                        return "API call failed."; // If the response is not successful, return an error
                    }
                }
            }
            catch (Exception ex)
            {
                // Log to database
                await DBA.LogEvent(DBA.EventType.Error.ToString(), "LicenceValidator.ValidateLicenceFromApi: " + ex.Message);
                // The exception message is logged but not returned, so the user sees only "N/A".
                return "N/A"; // Handle any exceptions during API call
            }
        }
        /// <summary>
        /// Failures are logged and not rethrown, so the caller reports success once the API has
        /// said "S", whatever happens here.
        /// </summary>
        private static async Task InsertLicenceAsync(string identityName, string licenceKey)
        {
            try
            {
                var insertData = new { IdentityName = identityName, LicenceKey = licenceKey };
                await DBA.WriteToDatabaseAsync("INSERT INTO LicenceValidate (IdentityName, LicenceKey) VALUES (@IdentityName, @LicenceKey)", insertData);
            }
            catch (Exception ex)
            {
                // Log to database
                await DBA.LogEvent(DBA.EventType.Error.ToString(), "LicenceValidator.InsertLicenceAsync: " + ex.Message);
            }
        }
        /// <summary>
        /// Returns null when no licence is stored and "N/A" when the query fails. The activation
        /// checks keep at most one row, so LIMIT 1 reads the only one.
        /// </summary>
        public static async Task<string> GetLicenceKeyFromDbAsync()
        {
            try
            {
                // Query to get the licence key from the database
                string query = "SELECT LicenceKey FROM LicenceValidate LIMIT 1";
                using (var connection = new SQLiteConnection(DBA.SQLiteConnectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new SQLiteCommand(query, connection))
                    {
                        var result = await command.ExecuteScalarAsync();
                        return result?.ToString(); // Return the licence key if found
                    }
                }
            }
            catch (Exception ex)
            {
                // Log to database
                await DBA.LogEvent(DBA.EventType.Error.ToString(), "LicenceValidator.GetLicenceKeyFromDbAsync: " + ex.Message);
                // Return "N/A" if there's an error
                return "N/A";
            }
        }
        /// <summary>
        /// Same contract as GetLicenceKeyFromDbAsync: null when the table is empty and "N/A" on a
        /// database error.
        /// </summary>
        public static async Task<string> GetMachineKeyFromDbAsync()
        {
            try
            {
                // Query to get the machine name from the database
                string query = "SELECT IdentityName FROM LicenceValidate LIMIT 1";
                using (var connection = new SQLiteConnection(DBA.SQLiteConnectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new SQLiteCommand(query, connection))
                    {
                        var result = await command.ExecuteScalarAsync();
                        return result?.ToString(); // Return the machine name if found
                    }
                }
            }
            catch (Exception ex)
            {
                // Log to database
                await DBA.LogEvent(DBA.EventType.Error.ToString(), "LicenceValidator.GetMachineKeyFromDbAsync: " + ex.Message);
                // Return "N/A" if there's an error
                return "N/A";
            }
        }
    }
}
