/*
 * Lays out bundles, installs and published channels in temporary folders, then runs the patch
 * engine with fetches answered from an in-memory dictionary keyed by URL. Derived test classes
 * compose Game, Bundle, Install and Publish to set up a scenario, call Engine to get a wired
 * engine, and read results through State, messages and fetched. StartCheckTests covers the start
 * check of a portable bundle: the accepted case and three kinds of refusal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Lays out bundles, installed folders and a channel as shared/PROJECT.md describes them, and runs
/// TaltatecPatchEngine as the window does, with FetchOverride standing for the update server.
/// </summary>
public abstract class TaltatecFolder : IDisposable {
    /// <summary>
    /// Prefix for every published version URL; PatchTests builds its expected file URLs from it.
    /// </summary>
    protected const string Updates = "https://updates.example/updates/";
    protected static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// A unique folder per test instance, removed in Dispose.
    /// </summary>
    protected readonly string root = Path.Combine(Path.GetTempPath(), "taltatec-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Keys are full URLs; a missing key makes the fetch throw WebException, which is how tests
    /// with nothing published behave offline.
    /// </summary>
    protected readonly Dictionary<string, byte[]> server = new Dictionary<string, byte[]>();
    /// <summary>
    /// Every requested URL in request order, including the ones that failed.
    /// </summary>
    protected readonly ConcurrentQueue<string> fetched = new ConcurrentQueue<string>();
    /// <summary>
    /// Progress texts added under a lock; tests read the last one.
    /// </summary>
    protected readonly List<string> messages = new List<string>();

    /// <summary>
    /// Only Assembly-CSharp.dll depends on code, so two games with different codes differ in
    /// exactly one of their five files.
    /// </summary>
    protected static Dictionary<string, byte[]> Game(string code) {
        return new Dictionary<string, byte[]> {
            { "InfinityRO.exe", Encoding.UTF8.GetBytes("exe") }, { "UnityPlayer.dll", Encoding.UTF8.GetBytes("player") },
            { "InfinityRO_Data/Managed/Assembly-CSharp.dll", Encoding.UTF8.GetBytes(code) },
            { "InfinityRO_Data/resources.assets", Encoding.UTF8.GetBytes("assets") }, { "InfinityRO_Data/level0", Encoding.UTF8.GetBytes("level") } };
    }
    protected static byte[] Manifest(Dictionary<string, byte[]> game) {
        // Each row holds the relative path, the engine's SHA-256 of the content and its byte
        // length.
        var rows = game.Select(f => new TaltatecFile { path = f.Key, sha256 = TaltatecPatchEngine.Hash(f.Value), bytes = f.Value.Length }).ToArray();
        return Encoding.UTF8.GetBytes(Json.Serialize(new TaltatecManifest { schema = 1, entry = "InfinityRO.exe", files = rows }));
    }
    /// <summary>
    /// The version is the first 32 characters of the manifest hash, so any change to the manifest,
    /// even a trailing space, yields another version.
    /// </summary>
    protected static string VersionOf(byte[] manifest) { return TaltatecPatchEngine.Hash(manifest).Substring(0, 32); }
    protected static void Write(string folder, Dictionary<string, byte[]> game) {
        foreach (var f in game) { var file = Path.Combine(folder, f.Key); Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(file, f.Value); }
    }
    /// <summary>
    /// Bundle and Install both write a login port of 6927; StartCheckTests rewrites it with 6900 to
    /// get the realm refusal.
    /// </summary>
    protected static void WriteRealm(string folder, int loginPort) {
        File.WriteAllText(Path.Combine(folder, "realm.json"), "{\"name\":\"ObreLin\",\"loginPort\":" + loginPort + ",\"characterPort\":6147,\"mapPort\":5147}");
    }
    /// <summary>A bundle as portable mode and Setup read it; returns its version.</summary>
    protected static string Bundle(string folder, Dictionary<string, byte[]> game) {
        var manifest = Manifest(game);
        // Game files go under payload, while realm.json sits at the bundle root.
        Write(Path.Combine(folder, "payload"), game); WriteRealm(folder, 6927);
        File.WriteAllBytes(Path.Combine(folder, "manifest.json"), manifest);
        // distribution.json records the manifest hash, so an edited manifest.json no longer
        // matches it.
        File.WriteAllText(Path.Combine(folder, "distribution.json"), Json.Serialize(new { brand = "ObreLin", version = VersionOf(manifest), manifestSha256 = TaltatecPatchEngine.Hash(manifest) }));
        return VersionOf(manifest);
    }
    /// <summary>Installs a version as current; the version current before stays as previous.</summary>
    protected string Install(Dictionary<string, byte[]> game) {
        var manifest = Manifest(game); var version = VersionOf(manifest); var folder = Path.Combine(root, "versions", version);
        // The manifest is kept as .release.json inside the version folder; realm.json goes to the
        // install root.
        Write(folder, game); File.WriteAllBytes(Path.Combine(folder, ".release.json"), manifest); WriteRealm(root, 6927);
        // previous is read from the existing state before it is overwritten, and stays null on the
        // first install.
        File.WriteAllText(Path.Combine(root, "current.json"), Json.Serialize(new TaltatecState { schema = 1, brand = "ObreLin", current = version, previous = File.Exists(Path.Combine(root, "current.json")) ? State().current : null }));
        return version;
    }
    protected TaltatecState State() { return Json.Deserialize<TaltatecState>(File.ReadAllText(Path.Combine(root, "current.json"))); }
    /// <summary>Publishes a version on the channel, with its manifest and files.</summary>
    protected string Publish(Dictionary<string, byte[]> game, params string[] compatible) {
        var manifest = Manifest(game); var version = VersionOf(manifest);
        server[Updates + version + "/manifest.json"] = manifest;
        foreach (var f in game) server[Updates + version + "/files/" + f.Key] = f.Value;
        // Each Publish overwrites the channel entry, so the most recently published version is the
        // one advertised.
        server[TaltatecPatchEngine.ChannelUrl] = Encoding.UTF8.GetBytes(Json.Serialize(new TaltatecChannel { schema = 1, launcherVersion = 1, brand = "ObreLin", version = version,
            manifestSha256 = TaltatecPatchEngine.Hash(manifest), manifestUrl = Updates + version + "/manifest.json", filesBase = Updates + version + "/files/", compatible = compatible }));
        return version;
    }
    protected TaltatecPatchEngine Engine() {
        var engine = new TaltatecPatchEngine(root);
        // The URL is recorded before the lookup, so unreachable requests still appear in fetched.
        engine.FetchOverride = url => { fetched.Enqueue(url); byte[] bytes; if (!server.TryGetValue(url, out bytes)) throw new WebException("Unreachable: " + url); return bytes; };
        engine.Progress = (text, value) => { lock (messages) messages.Add(text); };
        return engine;
    }
    /// <summary>
    /// Virtual so DeliveryTests can also remove its bundle folder.
    /// </summary>
    public virtual void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }
}

public class StartCheckTests : TaltatecFolder {
    [Fact]
    public void PortableBundleOnTheNewestVersionIsReady() {
        var version = Bundle(root, Game("code"));
        // The same game gives the same manifest and version, so the bundle is already the newest.
        Publish(Game("code"));
        var engine = Engine(); engine.Check(false);
        Assert.True(engine.Ready); Assert.True(engine.Portable); Assert.Equal(version, engine.Version);
        Assert.Equal("แพตช์ล่าสุดพร้อมแล้ว · ออกเดินทางได้เลย", messages.Last());
    }

    [Theory]
    [InlineData("realm", "Separate Taltatec realm profile required.")]
    [InlineData("distribution", "Bundle checksum failed.")]
    [InlineData("required file", "ไฟล์เกมไม่ตรงกับรุ่นที่ตรวจผ่าน: UnityPlayer.dll")]
    public void StartRefusesABundleThatDoesNotCheck(string fault, string reason) {
        Bundle(root, Game("code"));
        // Any login port other than the one Bundle writes must be refused.
        if (fault == "realm") WriteRealm(root, 6900);
        // A trailing space changes the manifest hash away from the one in distribution.json.
        if (fault == "distribution") File.AppendAllText(Path.Combine(root, "manifest.json"), " ");
        // The payload file's content no longer matches its hash in the manifest.
        if (fault == "required file") File.WriteAllText(Path.Combine(root, "payload", "UnityPlayer.dll"), "player!");
        var engine = Engine();
        Assert.Equal(reason, Assert.Throws<IOException>(() => engine.Check(false)).Message);
        Assert.False(engine.Ready);
    }
}
