using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Xunit;

namespace RestoreAssetDevices.Tests;

/// <summary>The login stand-in (stubs/kerberos.sh), one realm for all the tests.</summary>
public sealed class Realm : IDisposable
{
    public readonly int Port;
    public readonly Dictionary<string, string> Environment = new();

    public Realm()
    {
        // Binding port 0 lets the OS pick a free loopback port; the listener is stopped at once,
        // which frees the number for the processes given it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var (_, exports) = ProgramTests.Start("bash", Path.Combine(ProgramTests.Root, "stubs", "kerberos.sh"), Port.ToString());
        // The script's output is read as export NAME=VALUE pairs separated by spaces; each pair
        // splits at its first '=', so KRB5_CONFIG=/tmp/r/krb5.conf gives the key KRB5_CONFIG and
        // the value /tmp/r/krb5.conf.
        foreach (var pair in exports.Replace("export", "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            Environment[pair.Split('=')[0]] = pair[(pair.IndexOf('=') + 1)..];
    }

    public void Dispose()
    {
        // Relies on KRB5_CONFIG being among the exports and on kdc.pid sitting beside it; without
        // the key this throws KeyNotFoundException.
        var folder = Path.GetDirectoryName(Environment["KRB5_CONFIG"]);
        Process.Start("kill", File.ReadAllText(Path.Combine(folder, "kdc.pid")).Trim()).WaitForExit();
        Directory.Delete(folder, true);
    }
}

/// <summary>
/// Each test starts the SQL Server stand-in with the IDRS schema in a folder of its own, which is also
/// the program's %SystemRoot%, runs the built program under mono and reads what IDRS then holds.
/// </summary>
public sealed class ProgramTests : IClassFixture<Realm>, IDisposable
{
    /// <summary>
    /// FindRoot walks up from the test binaries to the folder holding
    /// src/RestoreAssetDevices.csproj. If it never finds one, GetDirectoryName eventually returns
    /// null and Path.Combine throws.
    /// </summary>
    public static readonly string Root = FindRoot();
    readonly Realm realm;
    readonly string folder = Directory.CreateTempSubdirectory("idrs").FullName;
    readonly Process server;

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "RestoreAssetDevices.csproj")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public ProgramTests(Realm realm)
    {
        this.realm = realm;
        // Input writes here, and the program, given folder as SystemRoot, reports files under
        // SystemRoot\TEMP\SSDBBackup.
        Directory.CreateDirectory(Path.Combine(folder, "TEMP", "SSDBBackup"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(Root, "stubs", "SqlServer", "bin", "Debug", "net10.0", "SqlServer.dll"),
            realm.Port.ToString(), folder, Path.Combine(Root, "sql", "IDRS.sql") })
            start.ArgumentList.Add(arg);
        server = Process.Start(start);
        while (server.StandardOutput.ReadLine() is string line && !line.StartsWith("Listening"))
        {
        }
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        Directory.Delete(folder, true);
    }

    /// <summary>Starts a program, waits for it (a minute at most) and returns its exit code and output.</summary>
    public static (int Code, string Output) Start(string program, params string[] args)
        => Start(new ProcessStartInfo(program, args));

    static (int Code, string Output) Start(ProcessStartInfo start)
    {
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        using var process = Process.Start(start);
        // Both streams are drained asynchronously before waiting, so a full pipe cannot stall the
        // child. The second WaitForExit makes ExitCode readable after a kill. The output is stdout
        // followed by stderr, not interleaved.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000))
            process.Kill();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error.Result);
    }

    /// <summary>The program, as its users start it: SystemRoot=folder MONO_IOMAP=all mono RestoreAssetDevices.exe 127.0.0.1,PORT …</summary>
    (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono", new[] { Path.Combine(Root, "src", "bin", "Debug", "net48", "RestoreAssetDevices.exe") }.Concat(args));
        start.Environment["SystemRoot"] = folder;
        start.Environment["MONO_IOMAP"] = "all";
        // The realm's variables are set last, so they override any inherited variable of the same
        // name.
        foreach (var (name, value) in realm.Environment)
            start.Environment[name] = value;
        return Start(start);
    }

    (int Code, string Output) RunOnInstance(params string[] args) => Run(new[] { "127.0.0.1," + realm.Port }.Concat(args).ToArray());

    void Input(string file, params string[] lines) => File.WriteAllLines(Path.Combine(folder, "TEMP", "SSDBBackup", file), lines);

    /// <summary>Runs SQL on DATABASE.db of the stand-in's data folder; returns the rows, columns joined by |.</summary>
    List<string> Sql(string database, string sql, params (string Name, object Value)[] parameters)
    {
        // With pooling off, disposing the connection closes the file, so nothing holds it when
        // Dispose deletes the folder.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(folder, database + ".db")};Pooling=False");
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(c => reader.IsDBNull(c) ? "" : reader.GetValue(c).ToString())));
        return rows;
    }

    /// <summary>
    /// Also used for INSERTs, which return an empty list.
    /// </summary>
    List<string> Idrs(string sql) => Sql("IDRS", sql);

    /// <summary>
    /// Each object name beside its parent's name (empty for a top-level object), in ObjectID order.
    /// </summary>
    const string ObjectsWithParents = "SELECT o.ObjectName, p.ObjectName FROM Objects o LEFT JOIN Objects p ON p.ObjectID = o.ParentObjectID ORDER BY o.ObjectID";
    const string Values = "SELECT d.UniqueIdentifier, o.ObjectName, a.AttributeName, v.Instance, v.AttributeValue FROM AttributeValues v " +
        "JOIN Devices d ON d.DeviceID = v.DeviceID JOIN Attributes a ON a.AttributeID = v.AttributeID JOIN Objects o ON o.ObjectID = a.ObjectID ORDER BY 1, 2, 3";

    /// <summary>
    /// The program splits this into 17 fields: the first 11 (FEATURE_A through RH1) become a
    /// MacroVisionLicenses row. The rest, L1;2;2026-03-01 10:00:00;1;none;H1, become a
    /// ClientLicenses row for device L1 with Count 2, LockedCount 1 and RecordHash H1, as
    /// RestoresLicencesWithTheirDevices asserts.
    /// </summary>
    const string Licence = "FEATURE_A;2026.01;31-dec-2027;5;opts;Issuer;Notice;0;0;FID1;RH1;L1;2;2026-03-01 10:00:00;1;none;H1";

    void ConsoleDatabase(params string[] rows)
    {
        // Creates SystemMonitor.db; calling this twice in one test would fail because the table
        // already exists. Each row is uid;family;name.
        Sql("SystemMonitor", "CREATE TABLE NetworkDevices (UniqueID nvarchar(50), UidFamily nvarchar(50), Name nvarchar(50))");
        foreach (var fields in rows.Select(row => row.Split(';')))
            Sql("SystemMonitor", "INSERT INTO NetworkDevices VALUES (@uid, @family, @name)", ("@uid", fields[0]), ("@family", fields[1]), ("@name", fields[2]));
    }

    /// <summary>
    /// Inserts by position: HistoryID, device uid, time, message.
    /// </summary>
    void History(int id, string uid, string time, string message) =>
        Sql("IDRS", "INSERT INTO AssetHistory VALUES (@id, @uid, @time, @message)", ("@id", id), ("@uid", uid), ("@time", time), ("@message", message));

    /// <summary>
    /// The fields are inserted just before the Identity group closes, so a caller can close that
    /// group and open another, as the Ready-to-Work group in the rebuild test does.
    /// </summary>
    static string Identity(string uid, string model, string fields = "") =>
        $"<Subsystem Name=\"SS_Client\"><Group Name=\"Identity\"><Field Name=\"Type\">Server</Field><Field Name=\"Family\">Fam</Field>" +
        $"<Field Name=\"Model\">{model}</Field><Field Name=\"UniqueId\">{uid}</Field>{fields}</Group></Subsystem>";

    [Fact]
    public void RefusesToStartWithoutAnInstanceName()
    {
        var (code, output) = Run();
        Assert.NotEqual(0, code);
        Assert.Contains("Missing database instance name.", output);
    }

    [Fact]
    public void RestoresDevicesFromTheBackup()
    {
        // Each backup line is
        // uid;host;type;family;model;object;hierarchy;attribute;instance;value. The two U1 lines
        // share a key, so 120 replaces 100 and one update is counted. U2 takes ConsoleFam from the
        // console database instead of FamB, and its NULL host stays NULL. The hierarchy A|B| puts
        // A at the top, B under A and Part under B.
        ConsoleDatabase("U2;ConsoleFam;Console2");
        Input("IdrsDatabaseVersion.txt", "IDRS,3.40");
        Input("AssetDevices.bak",
            "U1;Host1;Server;FamA;ModelX;Disk;NULL;Size;1;100",
            "U1;Host1;Server;FamA;ModelX;Disk;NULL;Size;1;120",
            "garbage;line",
            "U2;NULL;Server;FamB;ModelY;Part;A|B|;Free;1;50");

        var (code, output) = RunOnInstance();

        Assert.Equal(0, code);
        Assert.Contains("** Failed to restore device - garbage;line", output);
        Assert.Contains("**** Devices Values Updated - 1", output);
        Assert.Equal(new[] { "U1|Host1|ModelX|FamA", "U2||ModelY|ConsoleFam" }, Idrs("SELECT d.UniqueIdentifier, d.DeviceName, m.Model, f.Family " +
            "FROM Devices d JOIN Models m ON m.ModelID = d.ModelID JOIN Family f ON f.FamilyID = m.FamilyID ORDER BY 1"));
        Assert.Equal(new[] { "Disk|", "A|", "B|A", "Part|B" }, Idrs(ObjectsWithParents));
        Assert.Equal(new[] { "U1|Disk|Size|1|120", "U2|Part|Free|1|50" }, Idrs(Values));
    }

    [Fact]
    public void RestoresLicencesWithTheirDevices()
    {
        Input("IdrsDatabaseVersion.txt", "IDRS,3.40");
        Input("Licenses.bak",
            Licence,
            "FEATURE_B;bad");

        var (_, output) = RunOnInstance();

        Assert.Contains("** Failed to restore license - FEATURE_B;bad", output);
        Assert.Equal(new[] { "1|FEATURE_A|2026.01|31-dec-2027|5|opts|Issuer|Notice|0|0|FID1|RH1" },
            Idrs("SELECT DeviceID, Feature, DateBasedVersion, ExpirationDate, LicenseCount, Options, Issuer, Notice, Hidden, LogicalDelete, " +
                "FulfillmentID, RecordHash FROM MacroVisionLicenses"));
        Assert.Equal(new[] { "L1|0||FEATURE_A|2|2026-03-01 10:00:00|1|none|H1" }, Idrs("SELECT d.UniqueIdentifier, d.ModelID, d.DeviceName, " +
            "l.Feature, c.Count, c.AssignedDate, c.LockedCount, c.PendingAction, c.RecordHash FROM ClientLicenses c " +
            "JOIN Devices d ON d.DeviceID = c.DeviceID JOIN MacroVisionLicenses l ON l.MacroVisionLicenseID = c.MacroVisionLicenseID"));
    }

    [Fact]
    public void RebuildsFromTheLatestHistoryAfterFixingUpAndClearing()
    {
        // OLD and its value must be gone afterwards, which shows the table was cleared before the
        // rebuild.
        Idrs("INSERT INTO Devices (UniqueIdentifier, ModelID, DeviceName) VALUES ('OLD', 1, 'Old')");
        Idrs("INSERT INTO AttributeValues VALUES (1, 1, 1, 'old value')");
        ConsoleDatabase("R1;;Host-01", "R2;;1 bad name");
        Input("IdrsDatabaseVersion.txt", "IDRS,3.40");
        // R1 has two histories; only the latest (HistoryID 3) counts, so its model is M, not
        // OldModel. Its DevInfo message is rewritten as a versioned Event. R2's console name "1
        // bad name" is expected to give way to the uid, while R1 keeps Host-01.
        History(1, "R2", "2026-01-02 00:00:00", "<Event>" + Identity("R2", "M") + "</Event>");
        History(2, "R1", "2026-01-01 00:00:00", "<Event>" + Identity("R1", "OldModel") + "</Event>");
        History(3, "R1", "2026-01-03 00:00:00", "<DevInfo Version=\"1\">" +
            Identity("R1", "M", "<Field Name=\"OS\">Linux</Field></Group><Group Name=\"Ready-to-Work\"><Field Name=\"State\">Ready</Field>") +
            "<Subsystem Name=\"Storage\"><Group Name=\"Subsystems\" Instance=\"Disk\"><Group Name=\"Group\" Instance=\"G1\">" +
            "<Group Name=\"Group\" Instance=\"G2\"><Group Name=\"Item\" Instance=\"Size\"><Field Name=\"Value\">10</Field></Group></Group></Group>" +
            "<Group Name=\"Item\" Instance=\"Count\"><Field Name=\"Value\">1</Field></Group></Group></Subsystem></DevInfo>");

        var (_, output) = RunOnInstance("-rebuild");

        Assert.Contains("Fixed 1 entries in AssetHistory Table", output);
        var fixedUp = Idrs("SELECT AssetMessage FROM AssetHistory WHERE HistoryID = 3").Single();
        Assert.StartsWith("<Event Version=\"1\"><Subsystem Name=\"SS_Client\">", fixedUp);
        Assert.EndsWith("</Group></Group></Subsystem></Event>", fixedUp);
        Assert.Equal(new[] { "R1|Host-01|M", "R2|R2|M" }, Idrs("SELECT d.UniqueIdentifier, d.DeviceName, m.Model FROM Devices d " +
            "JOIN Models m ON m.ModelID = d.ModelID ORDER BY 1"));
        Assert.Equal(new[] { "SS_Client|", "Identity|SS_Client", "Ready-to-Work|SS_Client", "Disk|", "G1|Disk", "G2|G1" }, Idrs(ObjectsWithParents));
        // Each Item's value attaches to its nearest enclosing instance group: Size to G2, Count to
        // Disk.
        Assert.Equal(new[] { "R1|Disk|Count|1|1", "R1|G2|Size|1|10", "R1|Identity|OS|1|Linux", "R1|Ready-to-Work|State|1|Ready" }, Idrs(Values));
    }

    [Fact]
    public void RebuildsWithoutClearingWhenTheVersionFileIsMissing()
    {
        Idrs("INSERT INTO Devices (UniqueIdentifier, ModelID, DeviceName) VALUES ('OLD', 1, 'Old')");
        // With no version file, nothing is cleared: OLD stays, and its history is reported as a
        // duplicate.
        History(1, "N1", "2026-01-01 00:00:00", "<Event>" + Identity("N1", "M") + "</Event>");
        History(2, "OLD", "2026-01-01 00:00:00", "<Event>" + Identity("OLD", "M") + "</Event>");

        var (_, output) = RunOnInstance();

        Assert.Contains("Rebuilding Device DB...", output);
        Assert.DoesNotContain("Clearing Device DB...", output);
        Assert.Contains("**** Device =  Duplicated", output);
        Assert.Equal(new[] { "N1", "OLD" }, Idrs("SELECT UniqueIdentifier FROM Devices ORDER BY 1"));
        Assert.Equal(new[] { "SS_Client|", "Identity|SS_Client", "Ready-to-Work|SS_Client" }, Idrs(ObjectsWithParents));
    }

    [Fact]
    public void ReportsMissingBackupsAndPrintsTheStatistics()
    {
        Input("IdrsDatabaseVersion.txt", "IDRS,3.40");

        var (code, output) = RunOnInstance();

        Assert.Equal(0, code);
        // The program builds Windows-style paths from SystemRoot, hence the backslashes after the
        // Unix folder.
        Assert.Contains("** File not found - " + folder + "\\TEMP\\SSDBBackup\\AssetDevices.bak", output);
        Assert.Contains("** File not found - " + folder + "\\TEMP\\SSDBBackup\\Licenses.bak", output);
        Assert.Contains("**** Restore complete ****\n**** Device Types Restored - 0", output);
        Assert.Empty(Idrs("SELECT * FROM Devices"));
    }

    [Fact]
    public void RebuildStopsWithoutClearingWhenTheHistoryIsEmpty()
    {
        Idrs("INSERT INTO Devices (UniqueIdentifier, ModelID, DeviceName) VALUES ('OLD', 1, 'Old')");
        // The licence backup is present but must stay unrestored, since the rebuild exits before
        // reaching it.
        Input("Licenses.bak", Licence);

        var (_, output) = RunOnInstance("-rebuild");

        Assert.Contains("AssetHistory table must be restored before rebuilding devices.  Exiting...", output);
        Assert.DoesNotContain("Clearing Device DB...", output);
        Assert.Equal(new[] { "OLD" }, Idrs("SELECT UniqueIdentifier FROM Devices"));
        Assert.Empty(Idrs("SELECT * FROM MacroVisionLicenses"));
    }

    [Theory]
    [InlineData("IDRS,3.5", true)]      // sorts higher than 3.40
    [InlineData("IDRS,3.39", false)]    // older: rebuild, and with no history nothing is restored
    [InlineData("OTHER,3.40", false)]   // no IDRS line
    public void RestoresOnlyFromABackupOfTheSameOrAHigherVersion(string version, bool restored)
    {
        Input("IdrsDatabaseVersion.txt", version);
        Input("AssetDevices.bak", "V1;Host;Server;Fam;Model;Disk;NULL;Size;1;1");

        RunOnInstance();

        Assert.Equal(restored ? new[] { "V1" } : new string[0], Idrs("SELECT UniqueIdentifier FROM Devices"));
    }

    /// <summary>
    /// NULL, empty and "|" hierarchies all place the object at the top level; A, which has no bar,
    /// yields no object at all.
    /// </summary>
    [Fact]
    public void PlacesNullEmptyAndBarHierarchiesAtTheTopAndSkipsOneWithoutABar()
    {
        Input("IdrsDatabaseVersion.txt", "IDRS,3.40");
        Input("AssetDevices.bak",
            "H1;Host;Server;Fam;Model;TopNull;NULL;Size;1;1",
            "H1;Host;Server;Fam;Model;TopEmpty;;Size;1;1",
            "H1;Host;Server;Fam;Model;TopBar;|;Size;1;1",
            "H1;Host;Server;Fam;Model;NoBar;A;Size;1;1");

        RunOnInstance();

        Assert.Equal(new[] { "TopNull|", "TopEmpty|", "TopBar|" }, Idrs(ObjectsWithParents));
    }
}
