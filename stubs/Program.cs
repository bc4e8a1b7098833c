// Starts the two stand-ins (see RaceDataSite.cs and LicenseServer.cs) and, given the program's
// settings file, points its raceDataSite and licenseServer settings at them.
using System;
using System.IO;
using System.Threading;
using System.Xml;

namespace StandIns
{
    static class Program
    {
        static void Main(string[] args)
        {
            int racePort = 1 < args.Length ? int.Parse(args[1]) : 18080;
            int licensePort = 2 < args.Length ? int.Parse(args[2]) : 18081;
            var site = new RaceDataSite(AppDomain.CurrentDomain.BaseDirectory);
            site.Start(racePort);
            var license = new LicenseServer();
            license.Start(licensePort);
            if (0 < args.Length) Configure(args[0], site.Address, license.Address);
            Console.WriteLine($"race data site {site.Address}, licence server {license.Address}");
            Thread.Sleep(Timeout.Infinite);
        }

        static void Configure(string path, string raceDataSite, string licenseServer)
        {
            var document = new XmlDocument();
            if (File.Exists(path)) document.Load(path);
            var root = document.DocumentElement ?? (XmlElement)document.AppendChild(document.CreateElement("boatrace"));
            foreach (var setting in new[] { new[] { "raceDataSite", raceDataSite }, new[] { "licenseServer", licenseServer } })
            {
                var node = root.SelectSingleNode(setting[0]) ?? root.AppendChild(document.CreateElement(setting[0]));
                node.InnerText = setting[1];
            }
            document.Save(path);
        }
    }
}
