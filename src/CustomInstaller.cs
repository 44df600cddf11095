/*
 * Runs a setup commit step that looks up the device application manager's executable path in the
 * registry. It then runs that program on a pool thread, passing quoted paths of the ini files in
 * the install target directory, and blocks until the program exits. A failure on the worker is
 * raised as an InstallException, and a missing registry key opens a download page and aborts
 * setup. Uninstall recursively deletes the target directory and ignores any error.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.IO;

namespace InstallCustomAction
{
    /// <summary>
    /// RunInstaller(true) marks this class for the framework's installer tools to discover and run.
    /// </summary>
    [RunInstaller(true)]
    public class CustomInstaller : Installer
    {
        /// <summary>
        /// Carries the ini file names and the event from Commit to the worker. The constructor
        /// rejects a null event, so the worker's finally block always has something to signal.
        /// </summary>
        public class InstallParams
        {
            private AutoResetEvent reset;
            private string[] strIniFiles;

            public InstallParams (AutoResetEvent ev, string [] ini_files)
            {
                if (ev == null)
                    throw new Exception ("Null reset event");

                reset = ev;
                strIniFiles = ini_files;
            }

            public AutoResetEvent Reset
            {
                get
                {
                    return reset;
                }
            }

            public string [] IniFiles
            {
                get
                {
                    return strIniFiles;
                }
            }
        }

        /// <summary>
        /// Removed from the start of a combined path, e.g. "file:\C:\App" plus "a.ini" gives
        /// "file:\C:\App\a.ini", which becomes "C:\App\a.ini".
        /// </summary>
        private const string filePref = @"file:\";
        private string appPath;
        /// <summary>
        /// Written by the worker before it signals and read by Commit after WaitOne returns, so the
        /// event orders the two accesses.
        /// </summary>
        private Exception taskError;
        private IContainer components;

        public CustomInstaller()
        {
            InitializeComponent();
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            AutoResetEvent syncEvent;
            InstallParams param;
            RegistryKey subk = null;

            // GetValue(null) below reads this key's default value, which holds the executable
            // path.
            subk = Registry.LocalMachine.OpenSubKey(@"Software\microsoft\windows\currentversion\app paths\ceappmgr.exe");

            if (subk != null)
            {
                appPath = subk.GetValue(null) as string;
                subk.Close();

                // If the key exists but has no string default value, the commit completes without
                // running anything.
                if (appPath != null)
                {
                    syncEvent = new AutoResetEvent(false);
                    // Each name becomes one quoted argument in the worker's command line.
                    param = new InstallParams(syncEvent, new string[] { "iSiMobile.ini", "SQL.ini", "NETCFv35.ini" });

                    ThreadPool.QueueUserWorkItem(new WaitCallback(RunInstallerTask), param);

                    // Blocks until the worker's finally block calls Set.
                    syncEvent.WaitOne();

                    // A step of the worker that failed stops setup here, as an exception on the
                    // pool thread would end the setup process.
                    if (taskError != null)
                        throw new InstallException("The device application manager could not be run: " + taskError.Message, taskError);
                }
            }
            else
            {
                // Both branches open a page and throw, so setup stops.
                if(Environment.OSVersion.Version.Major > 5) // Vista and above
                {
                    System.Diagnostics.Process.Start("http://www.microsoft.com/download/en/details.aspx?id=14");
                    throw new InstallException("The installation cannot be continued due to missing Microsoft Windows Mobile Device Center. Your browser should open the download page now.");
                }

                System.Diagnostics.Process.Start("http://www.microsoft.com/download/en/details.aspx?id=15");
                throw new InstallException("The installation cannot be continued due to missing Microsoft Active Sync. Your browser should open the download page now.");
            }
        }

        private void RunInstallerTask(object iparam)
        {
            InstallParams ip = iparam as InstallParams;
            AutoResetEvent reset = ip.Reset;
            // The string starts with a space and each path adds a trailing space, e.g. "
            // \"C:\App\a.ini\" \"C:\App\b.ini\" ".
            string strArguments = " ";
            int i = 0;

            try
            {
                //create ceappmgr arguments string   
                for (i = 0; i < ip.IniFiles.Length; i++)
                {
                    // If this parameter is missing, Path.Combine throws, and the catch below
                    // records the error.
                    string targetdir = Context.Parameters["targetdir"];
                    string path = Path.Combine(targetdir, ip.IniFiles[i]);

                    if (path.StartsWith(filePref))
                    {
                        path = path.Substring(filePref.Length);
                    }

                    strArguments = strArguments + "\"" + path + "\" ";
                }

                Process Execute = new Process();
                Execute.StartInfo.FileName = appPath;
                Execute.StartInfo.Arguments = strArguments;
                //start ceappmgr process
                Execute.Start();

                // Polls once per second until the process exits; the exit code is never checked.
                while (!Execute.HasExited)
                {
                    Thread.Sleep(1000);
                }
                Execute.Dispose();
            }
            catch (Exception ex)
            {
                taskError = ex;
            }
            finally
            {
                // This releases the WaitOne in Commit, so it must run only after the manager has
                // exited or a step has failed.
                reset.Set();
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            try
            {
                // Any failure is swallowed so that the uninstall itself still completes.
                System.IO.Directory.Delete(Context.Parameters["TARGETDIR"], true);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Releases the component container only on an explicit dispose, not during finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
