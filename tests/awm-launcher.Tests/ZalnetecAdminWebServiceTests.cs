/*
 * Tests the admin web service client against the local update server. That server serves a
 * temporary folder holding one awm-client update, 2.0.0.0.zip, which contains awm.exe and
 * lib/awm-core.dll. The constructor builds a one-file installation, starts the server on a free
 * port and writes its prefix plus the URL template into awm-launcher.config beside the test
 * assembly. Dispose stops the server and removes the config and the temporary tree. The tests
 * cover applying an update, leaving a current installation alone, and returning error texts.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using zalnetec.awm.updateserver;

namespace zalnetec.awm.launcher.Tests
{
    // All tests that write awm-launcher.config beside the test assembly stay in this class.
    public class ZalnetecAdminWebServiceTests : IDisposable
    {
        /// <summary>
        /// The braced placeholders are written into the config as they stand; the update server
        /// reads only the application and currentVersionString query values.
        /// </summary>
        private const string UrlPath = "api/software-update/get-update?application={application}&currentVersionString={installedVersion}";
        private readonly string configFilename = Path.Combine(AppContext.BaseDirectory, "awm-launcher.config");
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own temporary
        /// root and installation.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("awm-launcher-tests").FullName;
        private readonly string installation;
        private readonly HttpListener server;

        public ZalnetecAdminWebServiceTests()
        {
            installation = Directory.CreateDirectory(Path.Combine(root, "awm")).FullName;
            File.WriteAllText(Path.Combine(installation, "awm.exe"), "awm 1.0");
            string updates = Path.Combine(root, "updates");
            Directory.CreateDirectory(Path.Combine(updates, "awm-client"));
            using (var zip = ZipFile.Open(Path.Combine(updates, "awm-client", "2.0.0.0.zip"), ZipArchiveMode.Create))
            {
                foreach (var name in new[] { "awm.exe", "lib/awm-core.dll" })
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        writer.Write(name + " 2.0");
                    }
                }
            }
            // HttpListener needs a prefix that ends in a slash, and the config text is this prefix
            // with UrlPath appended directly after it.
            string prefix = "http://localhost:" + FreePort() + "/";
            server = UpdateServer.Start(prefix, updates);
            File.WriteAllText(configFilename, prefix + UrlPath);
        }

        public void Dispose()
        {
            server.Close();
            File.Delete(configFilename);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose an unused loopback port. Stopping the
        /// listener frees the port, either for the update server or, in the error test, to stay
        /// with nothing listening.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string Snapshot()
        {
            // Joins each file path with its content in sorted order, so any file added, removed or
            // rewritten under the installation changes the string.
            return string.Join("|", Directory.GetFiles(installation, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(f => f + "=" + File.ReadAllText(f)));
        }

        [Fact]
        public void GetUpdateReplacesFilesFromConfiguredServer()
        {
            var webService = new ZalnetecAdminWebService();

            Assert.Equal("", webService.GetUpdate("awm-client", SoftwareVersion.FromString("1.0.0.0"), installation));

            Assert.Equal("localhost", webService.UpdateHost);
            Assert.Equal("awm.exe 2.0", File.ReadAllText(Path.Combine(installation, "awm.exe")));
            Assert.Equal("lib/awm-core.dll 2.0", File.ReadAllText(Path.Combine(installation, "lib", "awm-core.dll")));
            Assert.False(File.Exists(Path.Combine(installation, "software-update.zip")));
        }

        [Fact]
        public void GetUpdateLeavesUpToDateInstallationAlone()
        {
            string before = Snapshot();

            Assert.Equal("", new ZalnetecAdminWebService().GetUpdate("awm-client", SoftwareVersion.FromString("2.0.0.0"), installation));

            Assert.Equal(before, Snapshot());
        }

        [Fact]
        public void GetUpdateReturnsErrorTexts()
        {
            // awm-server has no folder on the server, so it answers 404 with a message naming the
            // application, and the returned text must contain that name.
            Assert.Contains("awm-server", new ZalnetecAdminWebService().GetUpdate("awm-server", SoftwareVersion.INVALID_VERSION, installation));

            // Pointing the config at a fresh port with nothing listening makes the request fail,
            // and the client must report this as non-empty text rather than throw.
            File.WriteAllText(configFilename, "http://localhost:" + FreePort() + "/" + UrlPath);
            Assert.NotEmpty(new ZalnetecAdminWebService().GetUpdate("awm-client", SoftwareVersion.INVALID_VERSION, installation));
        }
    }
}
