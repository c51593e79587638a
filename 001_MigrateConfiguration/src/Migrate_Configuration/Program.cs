/*
 * Backs up a configuration workbook and then drives a three-step HTTP sequence against a local
 * API. Settings come from appsettings.json; an external Configuration.json, if present, can
 * replace the base URL's host and port and the authentication secret. Logging is set up first so
 * every later step can write to a daily log file. The requests must run in order: the token from
 * the authenticate call becomes the bearer header that the start and commit calls rely on. Any
 * failed status ends the run after logging; exceptions inside the request block are logged, not
 * rethrown.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;  
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using uOPCSuite.Common;
using Serilog;
namespace Migrate_Configuration
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // Initialize logger (for file logging every run)
            InitializeLogger(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MigrationConfiguration.log"));


            // The file is required, so a missing appsettings.json throws here, before any try
            // block, and the process ends. Any key missing from it reads as null below.
            var config = new ConfigurationBuilder()
     .AddJsonFile("appsettings.json", optional: false)
     .Build();

            string baseUrl = config["BaseURL"];      // Base API URL
            string authenticationUrl = config["authentication"]; // Authentication endpoint
            string startUrl = config["starturl"];    // Start endpoint
            string commitUrl = config["commiturl"];  
            string ConfigurationJSONPath = config["ConfigurationJsonLocation"];
            // Configurable settings from appsettings.json
            string backupFolderPath = config["BackupFilePath"];
            string configexcelpath = config["ConfigFilePath"];
            string secretKey = "<SECRET_KEY>";

            //sleep for 2 seconds to allow logger to initialize and previous instance to shutdown properly
            Thread.Sleep(2000);

            // If ConfigFilePath is null or missing, File.Exists returns false and only a log line
            // is written. The API steps still run either way.
            if (File.Exists(configexcelpath))
            {
                // Ensure the backup folder exists
                if (!Directory.Exists(backupFolderPath))
                {
                    Directory.CreateDirectory(backupFolderPath);
                    Logger.LogInfo($"Created backup directory.");
                }

                // Build target backup file path
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string backupFileName = $"Configuration_backup_{timestamp}.xlsx";
                // The timestamp is precise only to the second, so a run at 14:05:09 gets a name
                // ending _140509.xlsx. A second run in the same second overwrites it because
                // overwrite is true.
                string backupFilePath = Path.Combine(backupFolderPath, backupFileName);

                File.Copy(configexcelpath, backupFilePath, overwrite: true);
               
                Logger.LogInfo($"Backup completed successfully: {backupFilePath}");
              
            }
              else
              {
                    //File not exists.Backup failed
                  Logger.LogInfo($"File not exists : {configexcelpath}");
              }


            // Override base URL if external Configuration.json is available
            if (!string.IsNullOrEmpty(ConfigurationJSONPath))
            {
                // GetFullPath resolves a relative path against the process's current working
                // directory, not the executable's folder.
                string resolvedPath = Path.GetFullPath(ConfigurationJSONPath);

                if (File.Exists(resolvedPath))
                {
                    Logger.LogInfo($"Loading external Configuration.json...");

                    var configFromExternal = new ConfigurationBuilder()
                        .AddJsonFile(resolvedPath)
                        .Build();

                    // Extract BaseURL
                    string httpsPort = configFromExternal["httpsPortNumber"];
                    string externalSecretKey=configFromExternal["SecretKeyValue"];
                    if (!string.IsNullOrEmpty(httpsPort))
                    {
                        baseUrl = $"https://localhost:{httpsPort}";
                        Logger.LogInfo($"Using httpsPortNumber from external config: {httpsPort}");
                    }

                    // AUTHENTICATE string
                    if (!string.IsNullOrEmpty(externalSecretKey))
                    {
                       // An empty or absent SecretKeyValue leaves the earlier key in place. It is
                       // not blanked.
                       secretKey = externalSecretKey;
                        Logger.LogInfo($"Using SecretKeyValue from external config.");
                    }
                }
                else
                {
                    Logger.LogInfo($"External config file not found at: {resolvedPath}");
                }
            }

            var clientHandler = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                    errors == System.Net.Security.SslPolicyErrors.None
                    || (request.RequestUri != null && request.RequestUri.IsLoopback)
            };

            // This single client is reused for every call, so the Authorization header set after
            // authentication applies to both later requests.
            var httpClient = new HttpClient(clientHandler);

            //Post Authentication:
            // This method will execute the following steps in sequence:
            //  1. Perform a POST request to the /authenticate endpoint to obtain a JWT bearer token.
            //  2. Parse the token from the response and attach it as an Authorization header for subsequent requests.
            //  3. Perform a GET request to the /start endpoint (or another initialization endpoint) using the bearer token.
            //  4. Perform a POST request to the /commit endpoint with configuration data necessary to start the process.

            try
            {
                Logger.LogInfo("===== Starting Authentication Step =====");

                var authPayload = new { authString = secretKey };
               
                var authResponse = await httpClient.PostAsJsonAsync(baseUrl + authenticationUrl, authPayload);
               
                if (!authResponse.IsSuccessStatusCode)
                {
                    var authContent = await authResponse.Content.ReadAsStringAsync();
                    Logger.LogError($"Authentication failed with status code {authResponse.StatusCode}. Response message: {authContent}");
                    // Returning here ends Main normally, so the process exit code does not report
                    // the failure. Only the log shows it.
                    return;
                }

                var resultContent = await authResponse.Content.ReadAsStringAsync();
                Logger.LogInfo($"Authentication response status: {authResponse.StatusCode}");
                using var doc = JsonDocument.Parse(resultContent);
                // GetProperty throws if the response has no jwtBearerToken field, and Parse throws
                // on non-JSON content. Both are caught by the handler below. A null or empty value
                // is handled separately just after.
                var rawToken = doc.RootElement.GetProperty("jwtBearerToken").GetString();
                if (string.IsNullOrEmpty(rawToken))
                {
                    Logger.LogError("Authentication succeeded but no token received.");
                    return;
                }

                Logger.LogInfo($"Token received successfully.");

                // Step 3: Add Bearer token for further calls
                httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", rawToken);

                // Step 4: Call GET start endpoint
                Logger.LogInfo("===== Starting GET Start Endpoint =====");

                var startResponse = await httpClient.GetAsync(baseUrl + startUrl);
                if (!startResponse.IsSuccessStatusCode)
                {
                    var startContent = await startResponse.Content.ReadAsStringAsync();
                    Logger.LogError($"GET start endpoint failed with status code {startResponse.StatusCode}. Response message: {startContent}");
                    return;
                }
                Logger.LogInfo($"Start endpoint response status: {startResponse.StatusCode}");
                string startContentStr = await startResponse.Content.ReadAsStringAsync();
                Logger.LogInfo($"Start endpoint response content: {startContentStr}");

                // Step 5: Call POST commit endpoint
                Logger.LogInfo("===== Starting POST Commit Endpoint =====");

                // The commit body is the fixed object {"name":"Configuration"}, serialized by
                // System.Text.Json.
                var commitPayload = new { name = "Configuration" };

                var commitResponse = await httpClient.PostAsJsonAsync(baseUrl + commitUrl, commitPayload);
                if (!commitResponse.IsSuccessStatusCode)
                {
                    var commitContent = await commitResponse.Content.ReadAsStringAsync();
                    Logger.LogError($"POST commit endpoint failed with status code {commitResponse.StatusCode}. Response message: {commitContent}");
                    return;
                }
                Logger.LogInfo($"Commit endpoint response status: {commitResponse.StatusCode}");
                string commitContentStr = await commitResponse.Content.ReadAsStringAsync();
                Logger.LogInfo($"Commit endpoint response content: {commitContentStr}");

                Logger.LogInfo("Process completed successfully.");
            }
            catch (Exception ex)
            {
                // Every exception from the three requests ends up here, including network, TLS and
                // JSON errors. The run then finishes without rethrowing.
                Logger.LogError($"Exception caught: {ex.Message}\nStack Trace: {ex.StackTrace}");
            }
        }
        private static void InitializeLogger(string logpath)
        {

            try
            {
                // Parsing the literal "Verbose" always yields LogEventLevel.Verbose. That value
                // overrides the Information level passed to the switch's constructor, so all
                // events are written.
                Enum.TryParse("Verbose",out Serilog.Events.LogEventLevel loglevel);

                var loggingLevelSwitch = new Serilog.Core.LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information)
                {
                    MinimumLevel = loglevel
                };

                Logger.Init(new Serilog.LoggerConfiguration()
                    .MinimumLevel.ControlledBy(loggingLevelSwitch)
                    .WriteTo.File(logpath,fileSizeLimitBytes:1073741824, rollingInterval: Serilog.RollingInterval.Day)
                    .CreateLogger());
            }
            catch (Exception ex)
            {
                // If setting up the logger fails, the exception text is appended straight to the
                // intended log path. This creates the folder first, so the error is kept even
                // though the logger never started.
                string directory = Path.GetDirectoryName(logpath);

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.AppendAllText(logpath, ex.ToString());
            }
        }
    }
}
