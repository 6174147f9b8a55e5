/*
 * Tests Setup delivery end to end. Each test builds a bundle folder next to the temporary install
 * root and runs delivery.ps1 from it through the powershell.exe found under stubs. It then checks
 * the install root through the patch engine and current.json. The bundle path is derived from root
 * in the constructor, and Dispose removes it after the base class removes root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

public class DeliveryTests : TaltatecFolder {
    readonly string bundle;
    /// <summary>
    /// The bundle is a sibling of root rather than inside it, so it needs its own cleanup in
    /// Dispose.
    /// </summary>
    public DeliveryTests() { bundle = root + "-bundle"; }
    public override void Dispose() { base.Dispose(); if (Directory.Exists(bundle)) Directory.Delete(bundle, true); }

    /// <summary>Lays out a bundle, changes a payload file if one is named, and runs delivery.ps1 from the
    /// bundle through the PowerShell stand-in as RunInstaller does.</summary>
    int Deliver(Dictionary<string, byte[]> game, string changed, out string errors) {
        // A second Deliver in the same test must start from an empty folder, since File.Copy below
        // throws if the target already exists.
        if (Directory.Exists(bundle)) Directory.Delete(bundle, true);
        Bundle(bundle, game);
        // Bundle has already recorded each payload hash, so appending "!" afterwards makes the
        // named file disagree with the manifest.
        if (changed != null) File.AppendAllText(Path.Combine(bundle, "payload", changed), "!");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "delivery.ps1"), Path.Combine(bundle, "delivery.ps1"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TaltatecRO.exe"), Path.Combine(bundle, "TaltatecROSetup.exe"));
        var info = new ProcessStartInfo(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/WindowsPowerShell/v1.0/powershell.exe"))) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(bundle, "delivery.ps1") + "\" -Action Install -BundleRoot \"" + bundle + "\" -InstallRoot \"" + root + "\" -NonInteractive" };
        using (var process = Process.Start(info)) {
            // Stdout is read asynchronously while stderr is read to the end, so neither pipe can
            // fill up and stall the script.
            var output = process.StandardOutput.ReadToEndAsync(); errors = process.StandardError.ReadToEnd(); process.WaitForExit();
            // Game lays out five files, so a successful run must report copying all five.
            if (process.ExitCode == 0) Assert.Contains("copy 5/5", output.Result);
            return process.ExitCode;
        }
    }

    [Fact]
    public void SetupInstallsABundleThatTheEngineAcceptsAndKeepsTheVersionBefore() {
        string errors;
        Assert.Equal(0, Deliver(Game("code"), null, out errors));
        var engine = Engine(); engine.Check(false);
        Assert.True(engine.Ready); Assert.False(engine.Portable);
        var first = engine.Version;
        Assert.True(File.Exists(Path.Combine(root, "TaltatecRO.exe")));
        // Changing the code changes the manifest and therefore the version, so the first version
        // must now be recorded as previous.
        Assert.Equal(0, Deliver(Game("code 2"), null, out errors));
        engine = Engine(); engine.Check(false);
        Assert.True(engine.Ready); Assert.NotEqual(first, engine.Version); Assert.Equal(first, State().previous);
    }

    [Fact]
    public void SetupRefusesABundleWithAChangedPayloadFile() {
        string errors;
        Assert.Equal(1, Deliver(Game("code"), "UnityPlayer.dll", out errors));
        Assert.Contains("Bundle file checksum failed: UnityPlayer.dll", errors);
        // A refused bundle must leave the install root without any state file.
        Assert.False(File.Exists(Path.Combine(root, "current.json")));
    }
}
