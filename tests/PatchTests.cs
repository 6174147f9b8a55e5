/*
 * Tests patching, rollback, portable detection and launching against the server dictionary that
 * FetchOverride serves. Installs are laid out directly by the base class. Outcomes are read from
 * engine properties, the last progress message, current.json, the versions folder and the list of
 * fetched URLs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class PatchTests : TaltatecFolder {
    [Fact]
    public void OfflineStartVerifiesTheInstalledVersionAndStaysReady() {
        // Nothing is published, so the channel fetch throws and the engine must fall back to
        // verifying the installed version.
        var version = Install(Game("code"));
        var engine = Engine(); engine.Check(false);
        Assert.True(engine.Ready); Assert.False(engine.Portable); Assert.Equal(version, engine.Version);
        Assert.Equal("ตรวจไฟล์รุ่นที่ติดตั้งแล้ว · ติดต่อเว็บแพตช์ไม่ได้ในขณะนี้", messages.Last());
    }

    [Fact]
    public void StartPatchesToANewerCompatibleVersionAndKeepsThePrevious() {
        var old = Install(Game("code"));
        // The new version lists old as compatible, which allows a patch from it.
        var next = Publish(Game("code 2"), old);
        var engine = Engine(); engine.Check(false);
        Assert.True(engine.Ready); Assert.Equal(next, engine.Version);
        Assert.Equal("อัปเดตสำเร็จ · เก็บรุ่นก่อนหน้าไว้แล้ว", messages.Last());
        Assert.Equal(next, State().current); Assert.Equal(old, State().previous);
        // Only Assembly-CSharp.dll differs between the two games, so it is the one file that
        // should be downloaded. The check on level0 below shows that unchanged files still appear
        // in the new version folder.
        var files = fetched.Where(url => url.Contains("/files/")).ToArray();
        Assert.Equal(new[] { Updates + next + "/files/InfinityRO_Data/Managed/Assembly-CSharp.dll" }, files);
        Assert.Equal("code 2", File.ReadAllText(Path.Combine(root, "versions", next, "InfinityRO_Data/Managed/Assembly-CSharp.dll")));
        Assert.Equal("level", File.ReadAllText(Path.Combine(root, "versions", next, "InfinityRO_Data/level0")));
    }

    [Theory]
    [InlineData("not compatible", "รุ่นนี้ต้องดาวน์โหลดชุดติดตั้งใหม่จากเว็บไซต์ Taltatec")]
    [InlineData("bad checksum", "Downloaded file checksum failed: InfinityRO_Data/Managed/Assembly-CSharp.dll")]
    public void PatchRefusalLeavesTheInstalledVersionActive(string fault, string reason) {
        var old = Install(Game("code"));
        // With no compatible versions listed, the engine must ask for a new setup instead of
        // patching.
        var next = fault == "not compatible" ? Publish(Game("code 2")) : Publish(Game("code 2"), old);
        // The served bytes no longer match the hash in the manifest, so the download must be
        // refused.
        if (fault == "bad checksum") server[Updates + next + "/files/InfinityRO_Data/Managed/Assembly-CSharp.dll"] = new byte[] { 99, 111, 100, 101, 33, 33 };
        var engine = Engine();
        Assert.Equal(reason, Assert.Throws<IOException>(() => engine.Check(false)).Message);
        Assert.False(engine.Ready); Assert.Equal(old, State().current);
        // A refused patch must leave no new version folder behind.
        Assert.Equal(new[] { old }, Directory.GetDirectories(Path.Combine(root, "versions")).Select(Path.GetFileName));
    }

    [Fact]
    public void FullCheckNamesAChangedFileThatTheStartCheckSkips() {
        Install(Game("code"));
        // The start check passes with this altered level0 file; only the full check below reports
        // it.
        File.WriteAllText(Path.Combine(root, "versions", State().current, "InfinityRO_Data/level0"), "lever");
        var engine = Engine(); engine.Check(false);
        Assert.Equal("ไฟล์เกมไม่ตรงกับรุ่นที่ตรวจผ่าน: InfinityRO_Data/level0", Assert.Throws<IOException>(() => engine.Check(true)).Message);
    }

    [Fact]
    public void RollbackVerifiesThePreviousVersionFullyThenSwaps() {
        // Installing twice makes the first version the previous one.
        var old = Install(Game("code")); var next = Install(Game("code 2"));
        var level = Path.Combine(root, "versions", old, "InfinityRO_Data/level0");
        // A damaged previous version must make rollback throw and leave current unchanged.
        File.WriteAllText(level, "lever");
        Assert.Throws<IOException>(() => Engine().Rollback());
        Assert.Equal(next, State().current);
        // Restoring the original content lets the full verification pass, so the swap goes ahead.
        File.WriteAllText(level, "level");
        var engine = Engine(); engine.Rollback();
        Assert.True(engine.Ready); Assert.Equal(old, engine.Version);
        Assert.Equal(old, State().current); Assert.Equal(next, State().previous);
    }

    [Fact]
    public void PortableBundleWithANewerVersionOnlineAsksForSetup() {
        var version = Bundle(root, Game("code"));
        Publish(Game("code 2"), version);
        var engine = Engine(); engine.Check(false);
        Assert.True(engine.Ready); Assert.Equal(version, engine.Version);
        Assert.Equal("มีแพตช์ใหม่ · เปิด Setup เพื่อติดตั้งและอัปเดตอัตโนมัติ", messages.Last());
        // A portable bundle only reads the channel and downloads no manifest or files.
        Assert.Equal(new[] { TaltatecPatchEngine.ChannelUrl }, fetched);
    }

    [Fact]
    public void LaunchStartsTheGameWithTheRealmFileAndARunningGameBlocksTheCheck() {
        var game = Game("code");
        // The real InfinityRO.exe from the test output replaces the placeholder bytes, so a
        // process can actually start and its hash goes into the manifest.
        game["InfinityRO.exe"] = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InfinityRO.exe"));
        Install(game);
        var engine = Engine(); engine.Check(false); engine.Launch();
        var exe = Path.Combine(root, "versions", engine.Version, "InfinityRO.exe");
        Process started = null;
        // Polls up to 50 times, 100 ms apart (about 5 seconds), for a process whose main module is
        // the installed exe.
        for (int i = 0; i < 50 && started == null; i++, Thread.Sleep(100))
            started = Process.GetProcessesByName("InfinityRO").FirstOrDefault(p => p.MainModule.FileName == exe);
        Assert.NotNull(started);
        try {
            // /proc cmdline is NUL-separated and starts with the program path, hence Skip(1).
            var arguments = File.ReadAllText("/proc/" + started.Id + "/cmdline").Split('\0');
            Assert.Equal(new[] { "--realm-file", Path.Combine(root, "realm.json") }, arguments.Skip(1).Take(2));
            // A second engine must see the running game and refuse to become ready.
            var second = Engine(); second.Check(false);
            Assert.True(second.GameRunning); Assert.False(second.Ready);
            Assert.Equal("เกมกำลังเปิดอยู่ · ปิดเกมก่อนอัปเดต", messages.Last());
        } finally { started.Kill(); started.WaitForExit(); }
    }
}
