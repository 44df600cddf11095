// Stand-in for Windows Installer and InstallUtil, which cannot be had here (Mono's installutil.exe gives
// installers no Context and runs Install for /u). It takes InstallUtil's command line,
// [/u] [/name=value ...] path-to-InstallCustomAction.dll, creates each public [RunInstaller(true)]
// Installer in the DLL with those values in its Context, and drives it as a setup does.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

static class InstallHost
{
    static int Main(string[] args)
    {
        // Mono's InstallContext(logFile, commandLine) keeps the leading '/' in a key and lower-cases the
        // values, so the pairs are put into the Parameters as they are given.
        var context = new InstallContext();
        foreach (string pair in args.Where(a => a.StartsWith("/") && a.Contains("=")))
            context.Parameters[pair.Substring(1, pair.IndexOf('=') - 1)] = pair.Substring(pair.IndexOf('=') + 1);
        Installer[] installers = Assembly.LoadFrom(args.Last()).GetExportedTypes()
            .Where(t => typeof(Installer).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true)
            .Select(t => (Installer)Activator.CreateInstance(t)).ToArray();
        foreach (Installer installer in installers)
            installer.Context = context;

        var state = new Hashtable();
        if (args.Contains("/u"))
        {
            foreach (Installer installer in installers)
                installer.Uninstall(state);
            return 0;
        }
        try
        {
            foreach (Installer installer in installers)
                installer.Install(state);
            foreach (Installer installer in installers)
                installer.Commit(state);
            return 0;
        }
        catch (Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
                Console.WriteLine(e.Message);
            foreach (Installer installer in installers)
                installer.Rollback(state);
            return 1;
        }
    }
}
