using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using App.Resources;
using Launcher;
using Xunit;

// The launcher keeps its state in static paths and settings, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Shared setup: every file under one temporary folder, and a local HTTP server.</summary>
internal static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));

    // Runs before any launcher type reads its folders: under Mono these come from the XDG variables.
    [ModuleInitializer]
    internal static void PointFoldersAtRoot()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", NewFolder("desktop"));
    }

    public static string NewFolder(string name = "")
        => Directory.CreateDirectory(Path.Combine(Root, name + Guid.NewGuid().ToString("N"))).FullName;

    public static string Sha256(byte[] data)
        => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Writes a pack zip with the given entries and lays the game folder out as the launcher maps
    /// them, with the two placeholder files it adds. Returns the zip's bytes.
    /// </summary>
    public static byte[] WritePack(string packPath, string gamePath, Dictionary<string, string> entries)
    {
        using (var archive = ZipFile.Open(packPath, ZipArchiveMode.Create))
            foreach (var entry in entries)
            {
                using (var writer = new StreamWriter(archive.CreateEntry(entry.Key).Open()))
                    writer.Write(entry.Value);
                WriteGameFile(gamePath, StringTable.GetString368() + entry.Key, entry.Value);
            }
        WriteGameFile(gamePath, StringTable.GetString85(), StringTable.GetString84());
        WriteGameFile(gamePath, StringTable.GetString86(), StringTable.GetString84());
        return File.ReadAllBytes(packPath);
    }

    /// <summary>A server holding the pack manifest and the plain pack; no pack is cached yet.</summary>
    public static FileServer PackServer(byte[] pack)
    {
        foreach (var modded in new[] { false, true })
            File.Delete(PackCatalog.GetPackPath(modded));
        var server = new FileServer();
        server.Files["plain.zip"] = pack;
        server.Add(StringTable.GetString388(), PackIndex(Sha256(pack)));
        return server;
    }

    public static string PackIndex(string sha256)
        => $"{{\"packs\": {{\"{StringTable.GetString310()}\": {{\"url\": \"plain.zip\", \"sha256\": \"{sha256}\"}}}}}}";

    public static void WriteGameFile(string gamePath, string relPath, string text)
    {
        var path = Path.Combine(gamePath, relPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}

/// <summary>
/// Answers a GET with the file whose name is the longest that the request's path begins with,
/// since the launcher writes a cache-busting part straight after each path; 404 when none.
/// </summary>
internal sealed class FileServer : IDisposable
{
    readonly HttpListener listener = new();

    public Dictionary<string, byte[]> Files { get; } = new();

    public string BaseUrl { get; }

    public FileServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        _ = ServeAsync();
    }

    public void Add(string name, string text) => Files[name] = Encoding.UTF8.GetBytes(text);

    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            var path = context.Request.Url.AbsolutePath.TrimStart('/');
            var name = Files.Keys.Where(path.StartsWith).OrderByDescending(n => n.Length).FirstOrDefault();
            if (name == null)
                context.Response.StatusCode = 404;
            else
            {
                context.Response.ContentLength64 = Files[name].Length;
                context.Response.OutputStream.Write(Files[name], 0, Files[name].Length);
            }
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
