/*
 * Runs OpacHarvester end to end against two local python3 server processes, then checks its
 * printed output and the rows it stores. StandIns is a class fixture, so its servers start once
 * before the first test and are killed after the last. Each Harvest call builds a fresh working
 * directory holding settings/connection.txt and docLists/opac.txt, runs the built
 * OpacHarvester.dll with dotnet, and returns standard output split into lines. Tests check the
 * first line as a code and the second as a message, and the success test also reads Harvest.db
 * from the fixture's Data directory through SQLite.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace OpacHarvester.Tests
{
    /// <summary>
    /// Starts the search service and SQL Server stand-ins on ports of their own for the class.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// Fixed ports, used by Harvest both for the connection file and for the {opac} argument
        /// placeholder.
        /// </summary>
        public const int OpacPort = 18080, SqlPort = 14330;
        /// <summary>
        /// A fresh temporary directory passed to the SQL server process; tests pair catalog Harvest
        /// with Harvest.db and Empty with Empty.db in it.
        /// </summary>
        public readonly string Data = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Climbs five levels from the test binary directory, then into stubs.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        readonly Process[] servers;

        public StandIns()
        {
            // A zero-length Empty.db, for the Empty catalog case that expects "no such table:
            // dbo.Document".
            File.WriteAllBytes(Path.Combine(Data, "Empty.db"), []);
            servers = new[]
            {
                Process.Start("python3", $"{Stubs}/opac.py {OpacPort} 1 {Stubs}/opac-records.txt"),
                Process.Start("python3", $"{Stubs}/sqlserver.py {SqlPort} {Data} {Stubs}/../src/LibraryDB/Document.sql"),
            };
            // Waits until each port accepts a TCP connection, retrying every 100 ms; once tries
            // reaches 100 the filter no longer catches, so the SocketException fails the fixture
            // after about ten seconds per port.
            foreach (var port in new[] { OpacPort, SqlPort })
                for (var tries = 0; ; tries++)
                    try { new TcpClient("localhost", port).Dispose(); break; }
                    catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }

        public void Dispose()
        {
            // Kills each server process started in the constructor.
            foreach (var server in servers)
                server.Kill();
        }
    }

    public class HarvestTests : IClassFixture<StandIns>
    {
        static readonly XNamespace Mods = "http://www.loc.gov/mods/v3";
        readonly StandIns standIns;

        public HarvestTests(StandIns standIns) => this.standIns = standIns;

        /// <summary>
        /// A null catalog leaves connection.txt absent, which the matching ReportsFailures case
        /// expects to be reported.
        /// </summary>
        static string[] Harvest(string args, string catalog, string list)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "settings"));
            Directory.CreateDirectory(Path.Combine(dir, "docLists"));
            // Written as a comment line, then host,port, database, user and password, one per
            // line.
            if (catalog != null)
                File.WriteAllText(Path.Combine(dir, "settings/connection.txt"),
                    $"# server, database, user, password\nlocalhost,{StandIns.SqlPort}\n{catalog}\nuser\npassword\n");
            File.WriteAllText(Path.Combine(dir, "docLists/opac.txt"), list);
            var dll = Path.Combine(AppContext.BaseDirectory, "OpacHarvester.dll");
            var start = new ProcessStartInfo("dotnet", $"{dll} {args.Replace("{opac}", $"http://localhost:{StandIns.OpacPort}/")}")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
            };
            using var process = Process.Start(start);
            // Reads all output before WaitForExit so that a full stdout pipe cannot stall the
            // child process.
            var output = process.StandardOutput.ReadToEnd().Split('\n');
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void HarvestsTheListedRecords()
        {
            // Lists two links under catalog Harvest; the first output line must be 1.
            var output = Harvest("{opac} 1", "Harvest", "http://catalogue.example/RU001\nhttp://catalogue.example/RU002\n");
            Assert.Equal("1", output[0]);

            using var db = new SqliteConnection($"Data Source={Path.Combine(standIns.Data, "Harvest.db")}");
            db.Open();
            var select = db.CreateCommand();
            select.CommandText = "SELECT protocol_id, url, xml FROM Document ORDER BY url";
            using var rows = select.ExecuteReader();
            // Expected rows in url order to match ORDER BY url; names joins each name's nameParts
            // with spaces and separate names with "; ".
            foreach (var (url, title, subTitle, names, publisher) in new[]
            {
                ("http://catalogue.example/RU001", "The Salt Roads", "A History of Inland Trade", "Volkova Anna; Petrov Ilya", "Birch Press"),
                ("http://catalogue.example/RU002", "Rivers of Glass", "Notes on Northern Lakes", "Sorokin Mikhail", "Lake House"),
            })
            {
                Assert.True(rows.Read());
                // Every harvested row must carry protocol_id 3.
                Assert.Equal(3, rows.GetInt32(0));
                Assert.Equal(url, rows.GetString(1));
                var mods = XElement.Parse(rows.GetString(2));
                Assert.Equal(Mods + "mods", mods.Name);
                Assert.Equal(title, (string)mods.Element(Mods + "titleInfo").Element(Mods + "title"));
                Assert.Equal(subTitle, (string)mods.Element(Mods + "titleInfo").Element(Mods + "subTitle"));
                Assert.Equal(names, string.Join("; ", mods.Elements(Mods + "name")
                    .Select(name => string.Join(" ", name.Elements(Mods + "namePart").Select(part => part.Value)))));
                Assert.Equal(publisher, (string)mods.Element(Mods + "originInfo").Element(Mods + "publisher"));
            }
            // Exactly two rows, one for each listed link.
            Assert.False(rows.Read());
        }

        /// <summary>
        /// A wrong argument count, a missing connection.txt and an unparseable link give code 2,
        /// while an unknown record and a database lacking the Document table give 3; the message
        /// only has to appear within the second output line.
        /// </summary>
        [Theory]
        [InlineData("1", "Library", "http://catalogue.example/RU001", "2", "Wrong number of arguments")]
        [InlineData("{opac} 1", null, "http://catalogue.example/RU001", "2", "connection.txt")]
        [InlineData("{opac} 1", "Library", "not a link", "2", "| not a link")]
        [InlineData("{opac} 1", "Library", "http://catalogue.example/RU999", "3", "Object reference not set")]
        [InlineData("{opac} 1", "Empty", "http://catalogue.example/RU001", "3", "no such table: dbo.Document")]
        public void ReportsFailures(string args, string catalog, string list, string code, string message)
        {
            var output = Harvest(args, catalog, list);
            Assert.Equal(code, output[0]);
            Assert.Contains(message, output[1]);
        }
    }
}
