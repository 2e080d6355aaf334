/*
 * Starts the SpApiStub build found next to the test assemblies as a child dotnet process on a free
 * loopback port. It gives the stub the same credentials that Create hands to each client, then
 * waits until the port accepts connections. xUnit creates one instance for the "stub" collection,
 * so all its tests talk to one server, and disposes it at the end, which kills the process. Two
 * lazily started look-ups are kept here so several tests can assert on one result.
 */
using common.spapi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // Starts stubs/SpApiStub, built beside the tests, on a free 127.0.0.1 port for the whole run
    public class StubServer : IDisposable
    {
        private const string ClientId = "amzn1.application-oa2-client.test";
        private const string ClientSecret = "test-client-secret";
        private const string AccessKey = "AKIATESTKEY";
        private const string SecretKey = "test/secret/key";
        private const string RefreshToken = "Atzr|test-refresh-token";

        private readonly Process process;
        private readonly string url;
        private readonly Lazy<Task<(bool, int, List<AmazonCatalogItem>)>> catalog;
        private readonly Lazy<Task<(bool, int, List<AmazonItemOffers>)>> offers;

        public StubServer()
        {
            // Binding to port 0 lets the operating system pick a free port. The port is read and
            // the listener released so the stub can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            url = $"http://127.0.0.1:{port}";

            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SpApiStub.dll"));
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add(url);
            start.Environment["SPAPI_CLIENT_ID"] = ClientId;
            start.Environment["SPAPI_CLIENT_SECRET"] = ClientSecret;
            start.Environment["SPAPI_ACCESS_KEY"] = AccessKey;
            start.Environment["SPAPI_SECRET_KEY"] = SecretKey;
            start.Environment["SPAPI_REFRESH_TOKEN"] = RefreshToken;
            process = Process.Start(start)!;
            // Reading both redirected streams in the background keeps the child process from
            // blocking when a pipe buffer fills.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Tries a TCP connection every 100 ms. The exception filter lets the SocketException
            // propagate once 300 attempts (about 30 s) have failed or the process has exited, so
            // the fixture fails instead of waiting forever.
            for (int i = 0; ; i++)
            {
                try
                {
                    using TcpClient client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException) when (i < 300 && !process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }

            // Lazy runs each factory only on the first access of Catalog or Offers. In its default
            // thread-safe mode, even concurrent first accesses start one call.
            catalog = new Lazy<Task<(bool, int, List<AmazonCatalogItem>)>>(() =>
                Create().GetCatalogItemFromASIN(new List<string> { "B0TEST0001", "B0TEST0002", "B0TEST0003", "B0TEST0005" }));
            offers = new Lazy<Task<(bool, int, List<AmazonItemOffers>)>>(() =>
                Create().GetItemOfferFromASIN(new List<string> { "B0TEST0001", "B0TEST0004", "B0TEST0003" }, "New"));
        }

        // a clsSellingPartner pointed at the stub, with the stub's credentials unless one is given
        internal clsSellingPartner Create(string refreshToken = RefreshToken, string secretKey = SecretKey)
        {
            // Only the refresh token and secret key can be swapped, which is how Check is tested
            // against wrong credentials.
            return new clsSellingPartner(ClientId, ClientSecret, AccessKey, secretKey, refreshToken)
            {
                LWAEndpoint = url,
                SPAPIEndpoint = url,
            };
        }

        // one catalog look-up and one offers call, shared by the tests that read their results
        public Task<(bool, int, List<AmazonCatalogItem>)> Catalog => catalog.Value;
        public Task<(bool, int, List<AmazonItemOffers>)> Offers => offers.Value;

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. Waiting for exit before Dispose releases the
            // process only after it has ended.
            process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
    }

    /// <summary>
    /// ICollectionFixture makes xUnit build one StubServer for every class marked
    /// [Collection("stub")] and pass it to their constructors.
    /// </summary>
    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubServer>
    {
    }
}
