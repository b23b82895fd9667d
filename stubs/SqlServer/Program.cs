// Stand-in for SQL Server (a TDS front over SQLite) used by this project's program and tests.
// mono SqlServerStandIn.exe --port 14330 --data DIR [--init CATALOG=FILE[,FILE...]]...
// listens on 127.0.0.1; each catalog is DIR/CATALOG.db, made at first use; --init runs T-SQL files,
// split on GO lines, into a catalog whose file it has just made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 14330;
        string dataDirectory = null;
        var inits = new List<string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port" && int.TryParse(args[i + 1], out port)) continue;
            if (args[i] == "--data") dataDirectory = args[i + 1];
            else if (args[i] == "--init" && args[i + 1].IndexOf('=') > 0) inits.Add(args[i + 1]);
            else return Usage();
        }
        if (dataDirectory == null || args.Length % 2 != 0) return Usage();

        var catalogs = new Catalogs(dataDirectory);
        foreach (string init in inits)
        {
            string catalog = init.Substring(0, init.IndexOf('='));
            try
            {
                catalogs.Initialise(catalog, init.Substring(catalog.Length + 1).Split(','));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Initialising catalog {0} failed: {1}", catalog, e.Message);
                return 1;
            }
        }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, catalogs in {1}", port, Path.GetFullPath(dataDirectory));
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(new TdsSession(client, catalogs).Run) { IsBackground = true }.Start();
        }
    }

    private static int Usage()
    {
        Console.Error.WriteLine("Usage: mono SqlServerStandIn.exe --port 14330 --data DIR [--init CATALOG=FILE[,FILE...]]...");
        return 2;
    }
}

/// <summary>The catalogs: one SQLite file each.</summary>
public sealed class Catalogs
{
    private static readonly Regex GoLine = new Regex(@"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

    private readonly string _directory;
    private readonly object _lock = new object();

    public Catalogs(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(directory);
    }

    /// <summary>Runs the files into the catalog if its file did not exist yet; a catalog whose init fails is removed.</summary>
    public void Initialise(string catalog, IEnumerable<string> files)
    {
        bool created;
        var engine = new SqlEngine(Open(catalog, out created));
        try
        {
            foreach (string file in created ? files : new string[0])
            {
                foreach (string batch in GoLine.Split(File.ReadAllText(file)))
                    if (SqlEngine.Mask(batch).Trim().Length > 0) engine.ExecuteBatch(batch, SqlEngine.NewVariables(), result => { });
                Console.WriteLine("Catalog {0}: ran {1}", catalog, file);
            }
            if (!created) Console.WriteLine("Catalog {0} exists already: not initialised again.", catalog);
            engine.Dispose();
        }
        catch
        {
            engine.Dispose();
            foreach (string suffix in new[] { "", "-wal", "-shm" }) File.Delete(PathOf(catalog) + suffix);
            throw;
        }
    }

    private string PathOf(string catalog) => Path.Combine(_directory, catalog + ".db");

    public SqliteConnection Open(string catalog, out bool created)
    {
        if (catalog.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || catalog.StartsWith("."))
            throw new ArgumentException("Not a catalog name the stand-in takes: " + catalog);
        lock (_lock)
        {
            created = !File.Exists(PathOf(catalog));
            // Mono.Data.Sqlite sets the journal mode on every Open ("Delete" unless told): WAL lets readers
            // go on while another connection writes.
            var connection = new SqliteConnection("Data Source=" + PathOf(catalog) + ";Journal Mode=WAL");
            connection.Open();
            return connection;
        }
    }
}
