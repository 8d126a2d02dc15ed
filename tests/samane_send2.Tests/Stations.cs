/*
 * Servers walks up from the test binaries to the solution folder, makes a fresh temp data folder,
 * starts the two stubs and waits until each accepts TCP connections. Station gives each taxpayer a
 * folder holding the copied program build, an RSA key and a send.DLL pointing at the stubs, and
 * publishes its public key into the shared keys folder that the tax stub reads. Tests seed
 * invoices through Query and AddInvoice, run the program under mono with the invoice IDs in
 * ID.DLL, and read results back through Sent. Stations must be used before Servers is disposed,
 * because Dispose kills the stubs and deletes every station folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace samane_send2.Tests
{
    // Starts stubs/SqlServer and stubs/TaxServer on free 127.0.0.1 ports with a fresh data folder, and stops them.
    public sealed class Servers : IDisposable
    {
        public readonly string Root, Data;
        public readonly int SqlPort, TaxPort;
        private readonly List<Process> started = new List<Process>();

        public Servers()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator, and without the trim GetDirectoryName would
            // only drop that separator instead of moving to the parent.
            while (!File.Exists(Path.Combine(Root, "samane_send2.sln")))
                Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            // The "N" format gives 32 hex digits, so each Servers instance gets its own folder.
            Data = Path.Combine(Path.GetTempPath(), "samane_send2." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Data, "keys"));
            // The two stubs take their arguments in different orders: SqlServer gets the data
            // folder and then the port, and TaxServer gets the port and then the keys folder.
            SqlPort = Start("SqlServer", port => $"\"{Data}\" {port}");
            TaxPort = Start("TaxServer", port => $"{port} \"{Path.Combine(Data, "keys")}\"");
        }

        private int Start(string name, Func<int, string> arguments)
        {
            // Binding to port 0 makes the OS pick a free port, and the listener is stopped so the
            // stub can bind that port itself.
            var free = new TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string dll = Path.Combine(Root, "stubs", name, "bin", "Debug", "net10.0", name + ".dll");
            started.Add(Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" " + arguments(port)) { UseShellExecute = false }));
            // Polls up to 100 times, 200 ms apart (about 20 s), and a successful connect means the
            // stub is listening.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return port; }
                catch (SocketException) { Thread.Sleep(200); }
            }
            throw new TimeoutException(name + " did not start");
        }

        public void Dispose()
        {
            foreach (var process in started)
                process.Kill();
            Directory.Delete(Data, true);
        }
    }

    // One taxpayer: its memory ID, key pair, catalog and a folder with the built program and its files,
    // from which it runs the program the way the accounting system starts it.
    public sealed class Station
    {
        /// <summary>
        /// For example "T3F9A2": "T" plus five uppercase hex digits, used as the catalog name, the
        /// folder name and the public key file name.
        /// </summary>
        public readonly string MemoryId = "T" + Guid.NewGuid().ToString("N").Substring(0, 5).ToUpperInvariant();
        private readonly string folder;
        private readonly Servers servers;

        public Station(Servers servers)
        {
            this.servers = servers;
            folder = Path.Combine(servers.Data, MemoryId);
            Directory.CreateDirectory(folder);
            // Only top-level files are copied, so the program runs from this folder next to the
            // .DLL files written below.
            foreach (string file in Directory.GetFiles(Path.Combine(servers.Root, "src", "bin", "Debug", "net48")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            Shell("openssl", $"genpkey -algorithm RSA -out \"{folder}/key.DLL\"");
            // The public half goes to keys/{MemoryId}.pub, the folder the TaxServer stub was
            // given.
            Shell("openssl", $"pkey -in \"{folder}/key.DLL\" -pubout -out \"{servers.Data}/keys/{MemoryId}.pub\"");
            File.WriteAllLines(Path.Combine(folder, "send.DLL"), new[] { "127.0.0.1," + servers.SqlPort, "sa-password", MemoryId, MemoryId, $"http://127.0.0.1:{servers.TaxPort}/req/api/" });
        }

        public DataTable Query(string sql, params object[] values)
        {
            using (var connection = new SqlConnection($"Data Source=127.0.0.1,{servers.SqlPort};Initial Catalog={MemoryId};User ID=sa;Password=sa-password"))
            {
                var command = new SqlCommand(sql, connection);
                // Values bind by position as @p0, @p1 and so on, so the SQL must use those names
                // in the same order.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                var table = new DataTable();
                new SqlDataAdapter(command).Fill(table);
                return table;
            }
        }

        // An invoice dated 1405/09/20 with one item per Tsstam value, each in IRR.
        public void AddInvoice(int factorID, int tbill, params int[] tsstam)
        {
            Query("INSERT INTO tbl_factor_header (factorID, tarikh, Inty, Inp, Tbill) VALUES (@p0, @p1, 1, 1, @p2)", factorID, "1405/09/20", tbill);
            foreach (int amount in tsstam)
                Query("INSERT INTO tbl_factor_details (factor_no, Sstid, Sstt, Am, Fee, Cut, Tsstam) VALUES (@p0, @p1, @p2, 1, @p3, @p4, @p3)", factorID, "2710000138624", "Steel Pipe", amount, "IRR");
        }

        public void Run(string argument, params int[] invoices) => Wait(Start(argument, invoices), argument);

        // Answers the program's first message box with Enter, as the user does (xdotool); then the program must end.
        public void RunAnsweringOneBox(string argument, params int[] invoices)
        {
            var process = Start(argument, invoices);
            // Waits up to 30 s for a visible window titled exactly "OK", and on timeout Shell
            // fails the test before Enter is sent.
            Shell("timeout", "30 xdotool search --sync --onlyvisible --name ^OK$");
            Shell("xdotool", "key Return");
            Wait(process, argument);
        }

        private Process Start(string argument, int[] invoices)
        {
            // ID.DLL is rewritten on every run, one ID per line, so earlier lists don't carry
            // over.
            File.WriteAllLines(Path.Combine(folder, "ID.DLL"), invoices.Select(id => id.ToString()));
            return Process.Start(new ProcessStartInfo("mono", $"\"{folder}/samane_send2.exe\" {argument}") { UseShellExecute = false });
        }

        private static void Wait(Process process, string argument)
        {
            // A message box would otherwise block forever, so after 60 s the process is killed and
            // the test fails.
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                Assert.Fail($"samane_send2.exe {argument} did not end in 60 s (a message box waiting)");
            }
        }

        public DataRow Sent(int factorID, int kind) =>
            Query("SELECT * FROM tbl_factor_info WHERE factor_header = @p0 AND factor_type = @p1", factorID, kind).Rows.Cast<DataRow>().Single();

        private static void Shell(string command, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false });
            process.WaitForExit();
            // Blocks until the command ends and fails the test on any nonzero exit code.
            Assert.Equal(0, process.ExitCode);
        }
    }
}
