/*
 * Builds the environment shared by the server tests. It creates a self-signed localhost
 * certificate and puts it in the current user's personal and root stores. It also starts a
 * database process from the Ixdalin.Ace.Stubs.SqlServer assembly on a free loopback port, loaded
 * with CreateSchema.sql. xUnit makes one instance for the "Server" collection, so every class
 * there shares one certificate and one database, and each test gives its users distinct logon
 * names. CreateServer lays the thumbprint, the connection string and then any per-test settings
 * over the app's configuration, and Dispose kills the process and takes the certificate back out
 * of both stores.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Ixdalin.Ace.IdentityServer.Tests
{
    /// <summary>
    /// One certificate of the tests' own (in CurrentUser\My, trusted in \Root) and one SQL Server
    /// stand-in with the shipped schema, shared by every test; servers are built from them through
    /// Program.CreateHostBuilder and Startup.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string ApiClientId = "AccessApi@localhost@44301";
        /// <summary>
        /// Kept so Dispose can kill it; its output is redirected so the constructor can wait for
        /// the ready line.
        /// </summary>
        private readonly Process _sqlServer;
        private readonly X509Certificate2 _certificate;

        public ServerFixture()
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Without the key identifiers the chain is not trusted from CurrentUser\Root.
                var keyIdentifier = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
                request.CertificateExtensions.Add(keyIdentifier);
                request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(keyIdentifier));
                // Valid from a day ago to a day ahead, so the certificate is already valid when
                // the servers start and stays valid for the whole run.
                var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                // Reloading from the PFX export gives a certificate holding its own private key
                // after the RSA object is disposed.
                _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
            }
            // The server settings name this certificate by thumbprint (see CreateServer), and the
            // Root copy makes the self-signed chain trusted.
            ChangeStores(store => store.Add(_certificate));

            // Port 0 lets the OS pick a free port; the listener is stopped at once so the database
            // process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var stub = typeof(Ixdalin.Ace.Stubs.SqlServer.Program).Assembly.Location;
            var schema = Path.Combine(AppContext.BaseDirectory, "Database", "CreateSchema.sql");
            // The arguments are the assembly path, the port and the schema path, with both paths
            // quoted in case they hold spaces.
            _sqlServer = Process.Start(new ProcessStartInfo("dotnet", $"\"{stub}\" {port} \"{schema}\"") { RedirectStandardOutput = true });
            // Blocks until a line containing "listening" appears; at end of output ReadLine gives
            // null, null == false is false, and so the loop ends instead of spinning.
            while (_sqlServer.StandardOutput.ReadLine()?.Contains("listening") == false)
            {
            }
            ConnectionString = $"Server=127.0.0.1,{port};User ID=ace;Password=ace;Encrypt=false";
        }

        public string Thumbprint => _certificate.Thumbprint;

        public string ConnectionString { get; }

        public X509Certificate2 Certificate => _certificate;

        /// <summary>
        /// A server in the given environment with the shipped settings, the tests' certificate and
        /// database, and the settings given.
        /// </summary>
        public WebApplicationFactory<Startup> CreateServer(string environment = "Production", IDictionary<string, string> settings = null)
        {
            // The fixture's own values go in first, so a passed setting with the same key replaces
            // them; StartTests relies on this to put in bad thumbprints.
            var values = new Dictionary<string, string>
            {
                ["HttpServer:Endpoints:Https:Thumbprint"] = Thumbprint,
                ["ApiResources:Apis:AccessApi:Endpoints:Https:Thumbprint"] = Thumbprint,
                ["DatabaseOptions:ConnectionString"] = ConnectionString,
            };
            foreach (var setting in settings ?? new Dictionary<string, string>())
            {
                values[setting.Key] = setting.Value;
            }
            // Each call makes a new factory and so a separate host; the in-memory collection is
            // added last and overrides the shipped settings.
            return new WebApplicationFactory<Startup>().WithWebHostBuilder(builder => builder
                .UseEnvironment(environment)
                .ConfigureAppConfiguration((context, config) => config.AddInMemoryCollection(values)));
        }

        public static HttpClient CreateClient(WebApplicationFactory<Startup> server)
        {
            // Redirects are not followed, so tests can read the Location of each authorize, login
            // and callback step.
            return server.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });
        }

        /// <summary>
        /// Hashes a password the way AceHashValidator checks it: the iteration count in 95 hex
        /// digits, a 32-digit salt, then the PBKDF2 (HMAC-SHA512) key.
        /// </summary>
        public static string HashPassword(string password)
        {
            // 16 random bytes give 32 hex digits, and the hex text itself, not the raw bytes,
            // becomes the PBKDF2 salt.
            var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var key = Rfc2898DeriveBytes.Pbkdf2(password, System.Text.Encoding.UTF8.GetBytes(salt), 1000, HashAlgorithmName.SHA512, 64);
            // 1000 is "3e8" in hex, padded to 95 digits; adding 32 salt digits and 128 uppercase
            // key digits makes a 255-character hash.
            return 1000.ToString("x").PadLeft(95, '0') + salt + Convert.ToHexString(key);
        }

        public Task AddUserAsync(string logonName, string password, string validFrom = null, string validThru = null)
        {
            // USERID and PERSID both become "id-" plus the logon name, which UserTests reads back.
            return ExecuteAsync("INSERT INTO [bsUser].[Users] (USERID, PERSID, LOGONNAME, PASSWORD, VALIDFROM, VALIDTHRU) VALUES (@id, @id, @name, @hash, @from, @thru)",
                ("@id", "id-" + logonName), ("@name", logonName), ("@hash", HashPassword(password)), ("@from", validFrom), ("@thru", validThru));
        }

        public async Task ExecuteAsync(string sql, params (string Name, string Value)[] parameters)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                foreach (var (name, value) in parameters)
                {
                    // A null string is sent as SQL NULL, which is how absent VALIDFROM and
                    // VALIDTHRU dates are stored.
                    command.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
                }
                await connection.OpenAsync();
                await command.ExecuteNonQueryAsync();
            }
        }

        public static async Task<(HttpStatusCode Status, JsonElement Json)> PostFormAsync(HttpClient client, string path, params (string, string)[] form)
        {
            var values = new List<KeyValuePair<string, string>>();
            foreach (var (name, value) in form)
            {
                values.Add(new KeyValuePair<string, string>(name, value));
            }
            var response = await client.PostAsync(path, new FormUrlEncodedContent(values));
            var body = await response.Content.ReadAsStringAsync();
            // An empty body gives a default JsonElement instead of a parse error.
            return (response.StatusCode, body.Length == 0 ? default : JsonDocument.Parse(body).RootElement);
        }

        public static Task<(HttpStatusCode Status, JsonElement Json)> PasswordGrantAsync(HttpClient client, string userName, string password, string scope = "openid AccessApi", string clientSecret = "secret")
        {
            return PostFormAsync(client, "/connect/token", ("grant_type", "password"), ("client_id", "AceClient"), ("client_secret", clientSecret),
                ("username", userName), ("password", password), ("scope", scope));
        }

        public void Dispose()
        {
            // The certificate is removed from the same two stores it was added to.
            _sqlServer.Kill();
            ChangeStores(store => store.Remove(_certificate));
        }

        private void ChangeStores(Action<X509Store> change)
        {
            foreach (var name in new[] { StoreName.My, StoreName.Root })
            {
                using (var store = new X509Store(name, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    change(store);
                }
            }
        }
    }

    /// <summary>
    /// Binds the "Server" name used by the test classes to one shared ServerFixture, so xUnit runs
    /// those classes one after another on that single instance.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
