using System;
using System.Net;
using System.Net.Sockets;
using StandIns;
using Xunit;

namespace boatrace.Tests
{
    /// <summary>
    /// Runs the stand-ins on free ports and points the program's two address settings at them.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        /// <summary>
        /// The site is given the test run's base directory.
        /// </summary>
        public readonly RaceDataSite site = new RaceDataSite(AppDomain.CurrentDomain.BaseDirectory);
        public readonly LicenseServer license = new LicenseServer();

        public StandInFixture()
        {
            site.Start(FreePort());
            license.Start(FreePort());
            // The settings are written after both servers have started, so the addresses include
            // the ports they were given.
            Config.GetInstance().Set("raceDataSite", site.Address);
            Config.GetInstance().Set("licenseServer", license.Address);
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped at once so that
            // the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            site.Dispose();
            license.Dispose();
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInCollection : ICollectionFixture<StandInFixture> { }
}
