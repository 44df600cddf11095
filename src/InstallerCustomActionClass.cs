/*
 * Registers two DLLs with Windows during setup and unregisters them on uninstall, each by running
 * regsvr32 and waiting for it to exit. Install calls the base first and then handles the 64-bit
 * DLL before the 32-bit one. Uninstall runs the same two steps with /u and calls the base last.
 */
using System.Diagnostics;
using System.Configuration.Install;
using System.ComponentModel;
using System.Collections;

namespace InstallCustomAction
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling find this class and run it as a custom action.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerCustomActionClass : Installer
    {
        /// <summary>
        /// MSIインストール時の動作変更メソッド
        /// 
        /// </summary>
        /// <param name="stateSaver"></param>
        public override void Install(IDictionary stateSaver)
        {
            // インストール処理
            base.Install(stateSaver);

            try {

                // RunAs asks Windows for elevation, and it only takes effect because
                // UseShellExecute is true.
                Process regsvr32 = new Process {
                    StartInfo = {
                    FileName = @"c:\Windows\System32\regsvr32.exe",
                    Arguments = @"""c:\Program Files\Tellevex\USSASIODriver\uss_asio_x64.dll""",
                    Verb = "RunAs",
                    UseShellExecute = true
                    }
                };
                regsvr32.Start();
                // Waiting here makes the second registration start only after the first has ended;
                // the exit code is not read.
                regsvr32.WaitForExit();

                // On 64-bit Windows, SysWOW64 holds the 32-bit regsvr32, which is needed to
                // register the 32-bit DLL.
                Process regsvr32WOW64 = new Process {
                    StartInfo = {
                    FileName = @"c:\Windows\SysWOW64\regsvr32.exe",
                    Arguments = @"""c:\Program Files\Tellevex\USSASIODriver\uss_asio_Win32.dll""",
                    Verb = "RunAs",
                    UseShellExecute = true
                    }
                };
                regsvr32WOW64.Start();
                regsvr32WOW64.WaitForExit();

            } catch {

            }
        }

        /// <summary>
        /// MSIインストール時の動作変更メソッド
        /// 
        /// </summary>
        /// <param name="savedState"></param>
        public override void Commit(IDictionary savedState)
        {
            // Nothing is added beyond the base behaviour.
            base.Commit(savedState);
        }

        /// <summary>
        /// MSIインストール失敗時の動作変更メソッド
        /// 
        /// </summary>
        /// <param name="savedState"></param>
        public override void Rollback(IDictionary savedState)
        {
            // https://docs.microsoft.com/en-us/dotnet/api/system.configuration.install.installer.rollback?view=dotnet-plat-ext-5.0
            base.Rollback(savedState);
        }

        /// <summary>
        /// MSIアンインストール時の動作変更メソッド
        ///
        /// MSIアンインストール時の追加処理
        /// </summary>
        /// <param name="savedState"></param>
        public override void Uninstall(IDictionary savedState)
        {
            // Runs the same two calls as Install in the same order, with /u to unregister each
            // DLL.
            try {

                Process regsvr32 = new Process {
                    StartInfo = {
                    FileName = @"c:\Windows\System32\regsvr32.exe",
                    Arguments = @"/u ""c:\Program Files\Tellevex\USSASIODriver\uss_asio_x64.dll""",
                    Verb = "RunAs",
                    UseShellExecute = true
                    }
                };
                regsvr32.Start();
                regsvr32.WaitForExit();

                Process regsvr32WOW64 = new Process {
                    StartInfo = {
                    FileName = @"c:\Windows\SysWOW64\regsvr32.exe",
                    Arguments = @"/u ""c:\Program Files\Tellevex\USSASIODriver\uss_asio_Win32.dll""",
                    Verb = "RunAs",
                    UseShellExecute = true
                    }
                };
                regsvr32WOW64.Start();
                regsvr32WOW64.WaitForExit();

            } catch {

            }
            // This call sits outside the try, so it runs even when starting either process throws.
            base.Uninstall(savedState);
        }
    }
}
