/*
 * Shared test infrastructure. UiThread runs all WinForms work on one STA thread, TestServer serves
 * in-memory files over HTTP on loopback, and InstallTest gives each test a fresh temporary install
 * root and server and points the static Config at them. Because Config is shared static state, the
 * assembly attribute turns off parallel test runs. Helpers compute hashes in the manifest's
 * format, publish files at their default URLs, write files and read private fields.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using FenleDor.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenleDor.Tests;

/// <summary>
/// The one STA thread that runs every WinForms part of the tests, as Program.Main's thread does:
/// Mono binds WinForms' synchronization context to the first thread that creates a control.
/// </summary>
internal static class UiThread
{
    /// <summary>
    /// Single consumer, so queued work runs one item at a time in order.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();

    static UiThread()
    {
        // The consuming loop blocks forever waiting for work; as a background thread it does not
        // keep the test process alive.
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); })
            { IsBackground = true };
        // WinForms needs a single-threaded apartment, which must be set before the thread starts.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Blocks the calling thread until the action finishes on the UI thread and returns its result;
    /// GetResult rethrows the action's exception itself rather than an AggregateException. Calling
    /// this from inside a queued action would wait on itself forever.
    /// </summary>
    public static T Run<T>(Func<T> action)
    {
        var done = new TaskCompletionSource<T>();
        Work.Add(() =>
        {
            try { done.SetResult(action()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }
}

/// <summary>A static HTTP server on 127.0.0.1 serving <see cref="Files"/> by path.</summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Dictionary<string, byte[]> Files { get; } = new();
    public string Url { get; }

    public TestServer()
    {
        // Binding to port 0 lets the system choose a free port, which is then released and reused
        // for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(Serve);
    }

    private async Task Serve()
    {
        // Requests are served one after another; once the listener is closed GetContextAsync
        // throws and the loop ends.
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            // The URL path minus its leading slash is the key, so files/client/x.dll is served
            // from Files["files/client/x.dll"]; anything else gets 404.
            if (Files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            else
                ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A fresh install root and update server for each test; Config points at both.</summary>
public abstract class InstallTest : IDisposable
{
    internal readonly TestServer Server = new();
    /// <summary>
    /// A unique folder per test, so leftovers from one test never reach another.
    /// </summary>
    protected readonly string Temp = Path.Combine(Path.GetTempPath(), "fenledor-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures InstallRoot before the
    /// test changes it.
    /// </summary>
    private readonly string _oldRoot = Config.InstallRoot;

    protected InstallTest()
    {
        // The root ends in BrinoDor, the same shape ResolveInstallRootFromUserSelection produces.
        Config.InstallRoot = Path.Combine(Temp, "BrinoDor");
        Config.UpdateBaseUrl = Server.Url;
        Config.EnableRazor = false;
    }

    public virtual void Dispose()
    {
        Server.Dispose();
        Config.InstallRoot = _oldRoot;
        // Cleanup is best effort; a locked file leaves the folder behind without failing the test.
        try { Directory.Delete(Temp, true); } catch { }
    }

    /// <summary>
    /// Lowercase hex without dashes, the same form the manifest's sha256 fields use.
    /// </summary>
    protected static string Sha(byte[] data) =>
        BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();

    /// <summary>Serves the bytes at the file's default URL and returns its manifest entry.</summary>
    internal ManifestFile Publish(string root, string path, byte[] data)
    {
        // The key matches the default file URL, files/<lowercased root>/<path>.
        Server.Files[$"files/{root.ToLowerInvariant()}/{path}"] = data;
        return new ManifestFile { Root = root, Path = path, Size = data.Length, Sha256 = Sha(data) };
    }

    protected static void Write(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// A missing or renamed field shows up as a NullReferenceException rather than a clear message.
    /// </summary>
    protected static T Private<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    /// <summary>
    /// Default serializer options, so the models' JsonPropertyName attributes give the manifest's
    /// camelCase names.
    /// </summary>
    protected static string Json(object value) => JsonSerializer.Serialize(value);
}
