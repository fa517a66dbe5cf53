/*
 * Removes the program's install folder. After an optional Yes/No prompt, it closes any running
 * main process, then starts a hidden command shell that waits briefly and deletes the folder
 * holding this executable. Returns 0 on success or cancel, and 1 after showing an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace TGAutoSenderTools
{
    internal static class Uninstall
    {
        private const string MainExeName = "TGAutoSender.exe";
        private const string DeleteDirVariable = "TGAUTOSENDER_UNINSTALL_DIR";

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Trimming the trailing separator makes Directory.GetParent return the real
                // parent; e.g. C:\App\ becomes C:\App, whose parent is C:\.
                string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                // Matches "silent", "-silent" or "/silent", ignoring case.
                bool silent = HasArg(args, "silent");
                if (!silent)
                {
                    DialogResult result = MessageBox.Show(
                        "確定要移除 TG Auto Sender？\n\n這會刪除目前資料夾內的程式檔案。",
                        "TG Auto Sender 反安裝",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2);
                    if (result != DialogResult.Yes)
                    {
                        return 0;
                    }
                }

                CloseMainProcess();
                QueueDelete(appDir);
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("反安裝失敗：" + ex.Message, "TG Auto Sender 反安裝", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static bool HasArg(string[] args, string name)
        {
            foreach (string arg in args)
            {
                if (arg.TrimStart('-', '/').Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static void CloseMainProcess()
        {
            string processName = Path.GetFileNameWithoutExtension(MainExeName);
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (Process process in processes)
            {
                try
                {
                    process.CloseMainWindow();
                    // Each process gets 8 seconds to exit after the close request before it is
                    // killed; errors are ignored.
                    if (!process.WaitForExit(8000))
                    {
                        process.Kill();
                    }
                }
                catch
                {
                }
            }
        }

        private static void QueueDelete(string appDir)
        {
            string parent = Directory.GetParent(appDir).FullName;
            // Pinging with -n 3 delays about two seconds, so this process can exit and release its
            // files before rmdir runs.
            string args = "/c ping 127.0.0.1 -n 3 > nul & rmdir /s /q \"%" + DeleteDirVariable + "%\"";
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", args);
            // Running from the parent keeps the shell's working directory outside the folder being
            // removed.
            psi.WorkingDirectory = parent;
            psi.UseShellExecute = false;
            // cmd expands this variable, so the path never has to be quoted into the command line.
            psi.EnvironmentVariables[DeleteDirVariable] = appDir;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
        }
    }
}
