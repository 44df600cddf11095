/*
 * Runs two installer classes through their Install, Uninstall, Commit and Rollback actions and
 * checks, from the log file named by STUB_LOG, which programs they started and with what
 * arguments. Each installer gets a fresh InstallContext whose only parameter is targetdir. Some
 * tests change the App Paths registry value or the /Windows link, and the constructor or a finally
 * block puts them back.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using InstallCustomAction;
using Microsoft.Win32;
using Xunit;

// The tests share the scratch registry, the /Windows link and the stand-ins' log of stubs/setup.sh.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InstallerTests
{
    const string ManagerKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths\ceappmgr.exe";
    /// <summary>
    /// Read once when the type is initialised, so the original path survives tests that overwrite
    /// or delete the key.
    /// </summary>
    static readonly string Manager = (string)Registry.LocalMachine.OpenSubKey(ManagerKey).GetValue(null);
    static readonly string Stubs = Path.GetDirectoryName(Manager);
    static readonly string TargetDir = Path.Combine(Path.GetTempPath(), "Install Custom Action");
    static readonly string LogFile = Environment.GetEnvironmentVariable("STUB_LOG");

    /// <summary>
    /// xUnit builds a new instance for every test, so this restores the registry key and clears the
    /// log before each one.
    /// </summary>
    public InstallerTests()
    {
        Registry.LocalMachine.CreateSubKey(ManagerKey).SetValue(null, Manager);
        File.Delete(LogFile);
    }

    static T Create<T>(string targetdir) where T : Installer, new()
    {
        var installer = new T { Context = new InstallContext() };
        installer.Context.Parameters["targetdir"] = targetdir;
        return installer;
    }

    static string[] Log()
    {
        // A missing log means no program was started, so the result is an empty array and
        // Assert.Empty passes.
        return File.Exists(LogFile) ? File.ReadAllLines(LogFile) : new string[0];
    }

    static void Link(string target, string link)
    {
        // -f replaces an existing link, and -n keeps ln from creating the new link inside the
        // directory an old link points to.
        Process.Start("ln", "-sfn \"" + target + "\" " + link).WaitForExit();
    }

    [Fact]
    public void InstallRegistersTheDriversInOrder()
    {
        Create<InstallerCustomActionClass>(TargetDir).Install(new Hashtable());

        // The 64-bit driver goes through System32 first, then the 32-bit driver through SysWOW64.
        Assert.Equal(new[] {
            @"System32/regsvr32.exe registers c:\Program Files\Tellevex\USSASIODriver\uss_asio_x64.dll",
            @"SysWOW64/regsvr32.exe registers c:\Program Files\Tellevex\USSASIODriver\uss_asio_Win32.dll" }, Log());
    }

    [Fact]
    public void UninstallUnregistersTheDriversInOrder()
    {
        Create<InstallerCustomActionClass>(TargetDir).Uninstall(new Hashtable());

        Assert.Equal(new[] {
            @"System32/regsvr32.exe unregisters c:\Program Files\Tellevex\USSASIODriver\uss_asio_x64.dll",
            @"SysWOW64/regsvr32.exe unregisters c:\Program Files\Tellevex\USSASIODriver\uss_asio_Win32.dll" }, Log());
    }

    [Fact]
    public void FailedRegistrationIsSwallowedAndSkipsTheSecondRun()
    {
        // This folder has only SysWOW64, so the System32 registration has nothing to start.
        string windows = Path.Combine(Path.GetTempPath(), "WindowsWithoutSystem32");
        Directory.CreateDirectory(windows);
        Link(Stubs + "/Windows/SysWOW64", windows + "/SysWOW64");
        Link(windows, "/Windows");
        try
        {
            var installer = Create<InstallerCustomActionClass>(TargetDir);
            installer.Install(new Hashtable());
            installer.Uninstall(new Hashtable());
        }
        finally
        {
            Link(Stubs + "/Windows", "/Windows");
        }
        // An empty log shows that the SysWOW64 run was skipped too and that the failure did not
        // escape Install or Uninstall.
        Assert.Empty(Log());
    }

    [Fact]
    public void CommitAndRollbackOfTheDriverInstallerRunNothing()
    {
        var installer = Create<InstallerCustomActionClass>(TargetDir);
        installer.Commit(new Hashtable());
        installer.Rollback(new Hashtable());

        Assert.Empty(Log());
    }

    [Theory]
    [InlineData("")]
    [InlineData(@"file:\")]
    public void CommitHandsTheIniFilesToTheManagerAndWaitsForIt(string prefix)
    {
        Create<CustomInstaller>(prefix + TargetDir).Commit(new Hashtable());

        // The same lines are expected for both prefixes, so the file:\ prefix never reaches the
        // started program.
        Assert.Equal(new[] {
            "ceappmgr.exe " + TargetDir + "/iSiMobile.ini",
            "ceappmgr.exe " + TargetDir + "/SQL.ini",
            "ceappmgr.exe " + TargetDir + "/NETCFv35.ini" }, Log());
    }

    [Fact]
    public void CommitStopsSetupWhenTheManagerCannotBeStarted()
    {
        Registry.LocalMachine.OpenSubKey(ManagerKey, true).SetValue(null, Path.Combine(Stubs, "missing.exe"));

        Assert.Throws<InstallException>(() => Create<CustomInstaller>(TargetDir).Commit(new Hashtable()));
    }

    [Fact]
    public void CommitStartsNothingWhenTheKeyHoldsNoPath()
    {
        // Only the default value is removed and the key itself stays.
        Registry.LocalMachine.OpenSubKey(ManagerKey, true).DeleteValue("");

        Create<CustomInstaller>(TargetDir).Commit(new Hashtable());

        Assert.Empty(Log());
    }

    [Fact]
    public void CommitStopsSetupWhenTheManagerIsMissing()
    {
        Registry.LocalMachine.DeleteSubKeyTree(ManagerKey);

        // Windows throws InstallException after opening the download page; Mono cannot open it.
        Assert.Throws<Win32Exception>(() => Create<CustomInstaller>(TargetDir).Commit(new Hashtable()));
        Assert.Empty(Log());
    }

    [Fact]
    public void UninstallDeletesTheTargetFolderAndToleratesAMissingOne()
    {
        Directory.CreateDirectory(Path.Combine(TargetDir, "sub"));
        // A file in a subfolder means the delete must be recursive.
        File.WriteAllText(Path.Combine(TargetDir, "sub", "SQL.ini"), "");
        var installer = Create<CustomInstaller>(TargetDir);

        installer.Uninstall(new Hashtable());
        Assert.False(Directory.Exists(TargetDir));
        // Running a second time on a folder that is already gone must not throw.
        installer.Uninstall(new Hashtable());
    }
}
