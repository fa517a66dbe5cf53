/*
 * Applies a downloaded portable update to the main executable. Main reads the command-line options
 * and stops with a notice unless both zip and version are given. It then checks that the zip
 * exists and is not empty, writes a batch script into the app folder, starts that script hidden
 * and returns. The script does the real work after this process ends: it waits for the main
 * program to close, expands the zip with PowerShell, swaps in the new executable with a .bak kept
 * for rollback, cleans up, relaunches the program and deletes itself. The other helpers do related
 * work in managed code: copying a payload tree with skip rules and per-file backups, launching the
 * program, recording the applied version in json\app_settings.json, and queuing a swap of the
 * updater's own executable from a .new file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TGAutoSenderTools
{
    internal static class TGAutoSenderUpdater
    {
        /// <summary>
        /// ShouldSkip matches this name so a payload copy never carries the update zip along; Main
        /// takes the real zip path from the zip option.
        /// </summary>
        private const string DefaultZipName = "TGAutoSender_Portable.zip";
        /// <summary>
        /// Fallback for the main option and the file name the script replaces inside the app
        /// folder.
        /// </summary>
        private const string MainExeName = "TGAutoSender.exe";
        /// <summary>
        /// CopyPayload writes a payload copy of this file as .new beside it, because the running
        /// updater's executable cannot be overwritten while in use.
        /// </summary>
        private const string UpdaterExeName = "TGAutoSenderUpdater.exe";

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // BaseDirectory normally ends with a separator, and trimming it keeps Path.Combine
                // and the script's "%APPDIR%\..." paths from doubling it.
                string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                Dictionary<string, string> options = ParseArgs(args);
                // A direct launch without the required options exits with code 0 after an
                // information box, not as an error.
                if (!ValidateLaunchOptions(options)) {
                    return 0;
                }
                string zipPath = GetOption(options, "zip", "");
                string mainExe = GetOption(options, "main", MainExeName);
                string targetVersion = GetOption(options, "version", "");
                // Passed to the script as raw text; an empty value makes the script skip its PID
                // wait.
                string pid = GetOption(options, "pid", "");

                // A missing or empty zip throws here, and the catch below turns that into a
                // message box and exit code 1.
                EnsureZip(zipPath);

                string scriptPath = CreateUpdateCmd(appDir, zipPath, mainExe, targetVersion, pid);
                // Main returns as soon as the script is started, so exit code 0 only means the
                // script was launched, not that the update applied.
                LaunchUpdateCmd(appDir, scriptPath);
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("更新失敗：" + ex.Message, "TG Auto Sender Updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Each token with leading - or / stripped becomes a key, and the next token becomes its
        /// value unless it also starts with - or /. Example: --zip C:\a.zip --silent --version 1.2
        /// gives zip=C:\a.zip, silent=1 and version=1.2. Keys compare case-insensitively, and a
        /// repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ParseArgs(string[] args)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                string key = args[i].TrimStart('-', '/');
                // A token made only of dashes or slashes, such as "--", is ignored.
                if (key.Length == 0)
                {
                    continue;
                }
                string value = "1";
                if (i + 1 < args.Length && !args[i + 1].StartsWith("-") && !args[i + 1].StartsWith("/"))
                {
                    value = args[++i];
                }
                result[key] = value;
            }
            return result;
        }

        private static string GetOption(Dictionary<string, string> options, string key, string fallback)
        {
            string value;
            // A missing or whitespace-only value falls back, so an empty main option still yields
            // MainExeName.
            return options.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
        }

        private static bool ValidateLaunchOptions(Dictionary<string, string> options)
        {
            // Only presence is checked; an empty zip value passes here and then fails in
            // EnsureZip, because File.Exists("") is false.
            if (!options.ContainsKey("zip") || !options.ContainsKey("version"))
            {
                MessageBox.Show("更新程式不能單獨執行。\n\n請從 TG訊息自動發送神器 內的「檢查最新版本」與「更新」按鈕啟動。", "TG Auto Sender Updater", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Waits in two stages: up to 30 seconds on the given pid, then polling every 500 ms for up
        /// to 30 more seconds until no process has the main executable's name. It returns at the
        /// deadline whether or not those processes have ended.
        /// </summary>
        private static void WaitForMainProcess(Dictionary<string, string> options, string mainExe)
        {
            string pidText;
            if (options.TryGetValue("pid", out pidText))
            {
                int pid;
                if (int.TryParse(pidText, out pid))
                {
                    try
                    {
                        // GetProcessById throws when the pid is not running, which is swallowed so
                        // the name-based wait still follows.
                        Process.GetProcessById(pid).WaitForExit(30000);
                    }
                    catch
                    {
                    }
                }
            }

            // GetProcessesByName takes names without an extension, so TGAutoSender.exe becomes
            // TGAutoSender.
            string processName = Path.GetFileNameWithoutExtension(mainExe);
            DateTime timeout = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < timeout)
            {
                Process[] processes = Process.GetProcessesByName(processName);
                if (processes.Length == 0)
                {
                    return;
                }
                Thread.Sleep(500);
            }
        }

        private static void EnsureZip(string zipPath)
        {
            // A zero-length file is treated the same as a missing one, as an incomplete download.
            if (!File.Exists(zipPath) || new FileInfo(zipPath).Length <= 0)
            {
                throw new FileNotFoundException("找不到主程式已下載完成的更新檔，請回主程式重新下載。", zipPath);
            }
        }

        private static string CreateUpdateCmd(string appDir, string zipPath, string mainExe, string targetVersion, string pid)
        {
            // A fixed name in the app folder, so a script left from an earlier run is overwritten.
            string scriptPath = Path.Combine(appDir, "_run_update.cmd");
            StringBuilder script = new StringBuilder();
            script.AppendLine("@echo off");
            script.AppendLine("setlocal EnableExtensions EnableDelayedExpansion");
            // The script is saved as UTF-8 without a BOM, and code page 65001 lets cmd read
            // non-ASCII paths in the set lines correctly.
            script.AppendLine("chcp 65001 > nul");
            script.AppendLine("set \"APPDIR=" + EscapeCmdValue(appDir) + "\"");
            script.AppendLine("set \"ZIP=" + EscapeCmdValue(zipPath) + "\"");
            script.AppendLine("set \"MAIN=" + EscapeCmdValue(mainExe) + "\"");
            script.AppendLine("set \"VERSION=" + EscapeCmdValue(targetVersion) + "\"");
            script.AppendLine("set \"PID=" + EscapeCmdValue(pid) + "\"");
            // This TMP shadows the usual temp variable inside the script and for the processes it
            // starts, such as PowerShell.
            script.AppendLine("set \"TMP=%APPDIR%\\_update_tmp\"");
            script.AppendLine("set \"TARGET=%APPDIR%\\%MAIN%\"");
            script.AppendLine("set \"BAK=%TARGET%.bak\"");
            script.AppendLine("set \"LOGDIR=%APPDIR%\\json\"");
            script.AppendLine("set \"LOG=%LOGDIR%\\update_cmd.log\"");
            script.AppendLine("set \"PYINSTALLER_RESET_ENVIRONMENT=1\"");
            script.AppendLine("if not exist \"%LOGDIR%\" mkdir \"%LOGDIR%\"");
            // A single > starts a fresh log on each run, and every later line appends with >>.
            script.AppendLine("echo [%date% %time%] update cmd started > \"%LOG%\"");
            // Up to 60 rounds: tasklist filters on the PID and find sets errorlevel 1 once the PID
            // text no longer appears. ping -n 2 pauses about one second, so this wait tops out
            // near a minute.
            script.AppendLine("if not \"%PID%\"==\"\" (");
            script.AppendLine("  for /l %%I in (1,1,60) do (");
            script.AppendLine("    tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul");
            script.AppendLine("    if errorlevel 1 goto wait_pid_done");
            script.AppendLine("    ping 127.0.0.1 -n 2 > nul");
            script.AppendLine("  )");
            script.AppendLine(")");
            script.AppendLine(":wait_pid_done");
            // Second wait, by image name, runs even when a PID was given; after about 60 seconds
            // the script goes on even if the program is still running.
            script.AppendLine("for /l %%I in (1,1,60) do (");
            script.AppendLine("  tasklist /FI \"IMAGENAME eq %MAIN%\" 2>nul | find /I \"%MAIN%\" >nul");
            script.AppendLine("  if errorlevel 1 goto wait_process_done");
            script.AppendLine("  ping 127.0.0.1 -n 2 > nul");
            script.AppendLine(")");
            script.AppendLine(":wait_process_done");
            // Recreating an empty temp folder keeps leftovers from an earlier run from being found
            // as SRC.
            script.AppendLine("if exist \"%TMP%\" rmdir /s /q \"%TMP%\"");
            script.AppendLine("mkdir \"%TMP%\"");
            // The paths reach PowerShell through environment variables read as $env:, so their
            // characters are not parsed as part of the -Command string.
            script.AppendLine("set \"UPD_ZIP=%ZIP%\"");
            script.AppendLine("set \"UPD_TMP=%TMP%\"");
            script.AppendLine("powershell -NoProfile -ExecutionPolicy Bypass -Command \"Expand-Archive -LiteralPath $env:UPD_ZIP -DestinationPath $env:UPD_TMP -Force\" >> \"%LOG%\" 2>&1");
            // An extraction error jumps to fail, which keeps the current executable and relaunches
            // it.
            script.AppendLine("if errorlevel 1 goto fail");
            // SRC is looked up first at the archive's top level, then with for /r over the whole
            // tree; goto leaves the loop at the first match. Example: a zip holding
            // TGAutoSender_Portable\TGAutoSender.exe is found by the recursive search.
            script.AppendLine("set \"SRC=\"");
            script.AppendLine("if exist \"%TMP%\\%MAIN%\" set \"SRC=%TMP%\\%MAIN%\"");
            script.AppendLine("if not defined SRC (");
            script.AppendLine("  for /r \"%TMP%\" %%F in (%MAIN%) do if exist \"%%F\" (");
            script.AppendLine("    set \"SRC=%%F\"");
            script.AppendLine("    goto source_found");
            script.AppendLine("  )");
            script.AppendLine(")");
            script.AppendLine(":source_found");
            script.AppendLine("if not defined SRC goto fail");
            // A stale .bak is removed so the move can rename the current executable to it before
            // the copy.
            script.AppendLine("if exist \"%BAK%\" del /f /q \"%BAK%\"");
            script.AppendLine("if exist \"%TARGET%\" move /y \"%TARGET%\" \"%BAK%\" >> \"%LOG%\" 2>&1");
            script.AppendLine("copy /y \"%SRC%\" \"%TARGET%\" >> \"%LOG%\" 2>&1");
            // Three checks must pass: copy succeeded, the target exists, and its size (%%~zA, in
            // bytes) is above zero; any failure goes to restore.
            script.AppendLine("if errorlevel 1 goto restore");
            script.AppendLine("if not exist \"%TARGET%\" goto restore");
            script.AppendLine("for %%A in (\"%TARGET%\") do if %%~zA LEQ 0 goto restore");
            // Only the main executable is taken from the archive; everything else in the temp
            // folder goes with it here.
            script.AppendLine("if exist \"%BAK%\" del /f /q \"%BAK%\"");
            script.AppendLine("if exist \"%TMP%\" rmdir /s /q \"%TMP%\"");
            script.AppendLine("if exist \"%ZIP%\" del /f /q \"%ZIP%\"");
            script.AppendLine("echo [%date% %time%] update copied ok >> \"%LOG%\"");
            // About three seconds' pause before the relaunch.
            script.AppendLine("ping 127.0.0.1 -n 4 > nul");
            script.AppendLine("start \"\" /D \"%APPDIR%\" \"%TARGET%\"");
            script.AppendLine("echo [%date% %time%] main launched >> \"%LOG%\"");
            script.AppendLine("ping 127.0.0.1 -n 2 > nul");
            // %~f0 is the script's own full path, so the script removes itself just before
            // exiting.
            script.AppendLine("del /f /q \"%~f0\"");
            script.AppendLine("exit /b 0");
            // Deletes any partial target, moves the backup back, then falls through to fail.
            script.AppendLine(":restore");
            script.AppendLine("echo [%date% %time%] copy failed, restoring backup >> \"%LOG%\"");
            script.AppendLine("if exist \"%TARGET%\" del /f /q \"%TARGET%\"");
            script.AppendLine("if exist \"%BAK%\" move /y \"%BAK%\" \"%TARGET%\" >> \"%LOG%\" 2>&1");
            script.AppendLine("goto fail");
            // The zip is left in place on this path; the temp folder is removed and whatever
            // executable is present is relaunched.
            script.AppendLine(":fail");
            script.AppendLine("echo [%date% %time%] update failed >> \"%LOG%\"");
            script.AppendLine("if exist \"%TMP%\" rmdir /s /q \"%TMP%\"");
            script.AppendLine("if exist \"%TARGET%\" start \"\" /D \"%APPDIR%\" \"%TARGET%\"");
            script.AppendLine("ping 127.0.0.1 -n 2 > nul");
            script.AppendLine("del /f /q \"%~f0\"");
            script.AppendLine("exit /b 1");
            // Written without a BOM, since BOM bytes ahead of @echo off would be read by cmd as a
            // command.
            File.WriteAllText(scriptPath, script.ToString(), new UTF8Encoding(false));
            return scriptPath;
        }

        private static string EscapeCmdValue(string value)
        {
            // Removes every double quote so a value cannot end the quoted set "NAME=value" form
            // early. Example: C:\My "App" becomes C:\My App; null becomes empty.
            return (value ?? "").Replace("\"", "");
        }

        private static void LaunchUpdateCmd(string appDir, string scriptPath)
        {
            // UseShellExecute must be false for EnvironmentVariables below to take effect.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c call \"" + scriptPath + "\"");
            psi.WorkingDirectory = appDir;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.UseShellExecute = false;
            // Set in the inherited environment as well as by the script's own set line.
            psi.EnvironmentVariables["PYINSTALLER_RESET_ENVIRONMENT"] = "1";
            Process.Start(psi);
        }

        private static void ExtractZip(string zipPath, string destination)
        {
            // ZipFile.ExtractToDirectory throws if a file it would write already exists, so the
            // destination should be empty.
            ZipFile.ExtractToDirectory(zipPath, destination);
        }

        /// <summary>
        /// Handles archives that wrap everything in one top folder. It returns tempDir when the
        /// executable sits at the top, and the single subfolder when it is the only one and holds
        /// the executable. Otherwise it returns tempDir, which ValidatePayload then rejects.
        /// </summary>
        private static string FindPayloadRoot(string tempDir, string mainExe)
        {
            string direct = Path.Combine(tempDir, mainExe);
            if (File.Exists(direct))
            {
                return tempDir;
            }
            string[] dirs = Directory.GetDirectories(tempDir);
            if (dirs.Length == 1 && File.Exists(Path.Combine(dirs[0], mainExe)))
            {
                return dirs[0];
            }
            return tempDir;
        }

        private static void ValidatePayload(string payloadRoot, string mainExe)
        {
            string path = Path.Combine(payloadRoot, mainExe);
            if (!File.Exists(path))
            {
                throw new InvalidOperationException("更新包內找不到 " + mainExe);
            }
        }

        /// <summary>
        /// Creates directories first, then copies files, both filtered by ShouldSkip on their
        /// relative paths. The updater's own executable goes to .new, and every other file goes
        /// through ReplaceFileWithBackup. An exception stops the loop, and files already replaced
        /// stay replaced.
        /// </summary>
        private static void CopyPayload(string sourceDir, string targetDir)
        {
            foreach (string dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                string rel = MakeRelative(sourceDir, dir);
                if (ShouldSkip(rel, true))
                {
                    continue;
                }
                Directory.CreateDirectory(Path.Combine(targetDir, rel));
            }

            foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string rel = MakeRelative(sourceDir, file);
                if (ShouldSkip(rel, false))
                {
                    continue;
                }
                string target = Path.Combine(targetDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (Path.GetFileName(target).Equals(UpdaterExeName, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(file, target + ".new", true);
                    continue;
                }
                ReplaceFileWithBackup(file, target);
            }
        }

        /// <summary>
        /// The target is renamed to .bak, the source is copied, and the copy must exist, be
        /// non-empty and match the source length before the backup is deleted. On any failure the
        /// partial target is removed, the backup is moved back and the exception is rethrown.
        /// </summary>
        private static void ReplaceFileWithBackup(string source, string target)
        {
            string backup = target + ".bak";
            if (File.Exists(backup))
            {
                File.Delete(backup);
            }
            bool hadOldFile = File.Exists(target);
            if (hadOldFile)
            {
                File.Move(target, backup);
            }
            try
            {
                // Overwrite is false because the target was just moved away; a file still at that
                // path makes the copy fail and triggers the restore.
                File.Copy(source, target, false);
                FileInfo sourceInfo = new FileInfo(source);
                FileInfo targetInfo = new FileInfo(target);
                if (!targetInfo.Exists || targetInfo.Length != sourceInfo.Length || targetInfo.Length <= 0L)
                {
                    throw new IOException("檔案覆蓋後大小檢查失敗：" + Path.GetFileName(target));
                }
                if (File.Exists(backup))
                {
                    File.Delete(backup);
                }
            }
            catch
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                if (File.Exists(backup))
                {
                    File.Move(backup, target);
                }
                throw;
            }
        }

        /// <summary>
        /// The first path segment json, TGBOT, DIR_IMG or _update_tmp skips a whole tree of user
        /// data. Files are also skipped by name anywhere, such as update zips, config files, .db
        /// and .log. Example: json\app_settings.json is skipped by its first segment, and
        /// sub\data.db by its extension.
        /// </summary>
        private static bool ShouldSkip(string relativePath, bool isDirectory)
        {
            string first = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            if (first.Equals("json", StringComparison.OrdinalIgnoreCase)) return true;
            if (first.Equals("TGBOT", StringComparison.OrdinalIgnoreCase)) return true;
            if (first.Equals("DIR_IMG", StringComparison.OrdinalIgnoreCase)) return true;
            if (first.Equals("_update_tmp", StringComparison.OrdinalIgnoreCase)) return true;
            if (!isDirectory)
            {
                string name = Path.GetFileName(relativePath);
                if (name.Equals(DefaultZipName, StringComparison.OrdinalIgnoreCase)) return true;
                if (name.StartsWith("TGAutoSender_Portable", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("config.txt", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.StartsWith("config_", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string MakeRelative(string root, string path)
        {
            // The trailing separator makes MakeRelativeUri treat root as a folder; without it the
            // result would start with the root's last folder name. Example: root C:\t and file
            // C:\t\a\b.txt give a/b.txt, then a\b.txt.
            Uri rootUri = new Uri(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            Uri fileUri = new Uri(path);
            return Uri.UnescapeDataString(rootUri.MakeRelativeUri(fileUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        private static void StartMain(string appDir, string mainExe)
        {
            string target = Path.Combine(appDir, mainExe);
            // Returns quietly when the executable is missing.
            if (!File.Exists(target)) return;

            WaitUntilFileReady(target);
            // The detached cmd pauses about two seconds before start, so the launch happens after
            // this call returns.
            string args = "/c ping 127.0.0.1 -n 3 > nul & start \"\" \"" + target + "\"";
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", args);
            psi.WorkingDirectory = appDir;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
        }

        /// <summary>
        /// Tries to open the file for reading every 300 ms after a failure and returns once it
        /// opens with a non-zero length. After 10 seconds it returns silently.
        /// </summary>
        private static void WaitUntilFileReady(string path)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (DateTime.Now < deadline)
            {
                try
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (fs.Length > 0) return;
                    }
                }
                catch
                {
                    Thread.Sleep(300);
                }
            }
        }

        /// <summary>
        /// Keeps all other keys in app_settings.json and replaces only the values inside the update
        /// object, creating it when missing or not an object. Any error is swallowed, so a failure
        /// here never affects the update.
        /// </summary>
        private static void SaveApplyState(string appDir, string targetVersion, string zipPath, bool zipDeleted)
        {
            try
            {
                string jsonDir = Path.Combine(appDir, "json");
                Directory.CreateDirectory(jsonDir);
                string path = Path.Combine(jsonDir, "app_settings.json");
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> settings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(path))
                {
                    string old = File.ReadAllText(path);
                    if (!string.IsNullOrWhiteSpace(old))
                    {
                        settings = serializer.Deserialize<Dictionary<string, object>>(old) ?? settings;
                    }
                }

                object updateObj;
                Dictionary<string, object> update;
                if (settings.TryGetValue("update", out updateObj))
                {
                    // JavaScriptSerializer turns nested JSON objects into Dictionary<string,
                    // object>, so this cast succeeds for an existing update object.
                    update = updateObj as Dictionary<string, object>;
                    if (update == null)
                    {
                        update = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                else
                {
                    update = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                }

                update["applied_version"] = targetVersion;
                update["apply_success"] = true;
                // Local time in a fixed format.
                update["apply_finished_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                update["applied_zip"] = zipPath;
                update["applied_zip_deleted"] = zipDeleted;
                settings["update"] = update;
                File.WriteAllText(path, serializer.Serialize(settings));
            }
            catch
            {
            }
        }

        private static void QueueSelfReplace(string appDir)
        {
            string current = Path.Combine(appDir, UpdaterExeName);
            string next = current + ".new";
            // No-op unless CopyPayload left a .new file.
            if (!File.Exists(next)) return;

            // The detached cmd pauses about two seconds so this process can exit and release its
            // executable, then move /y puts the .new file in its place.
            string args = "/c ping 127.0.0.1 -n 3 > nul & move /y \"" + next + "\" \"" + current + "\" > nul";
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", args);
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
        }

        private static void SafeDeleteDirectory(string path)
        {
            // Deletes recursively; unlike SafeDeleteFile, exceptions propagate.
            if (!Directory.Exists(path)) return;
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Returns true when the file was already missing or is gone after Delete, and false on any
        /// exception.
        /// </summary>
        private static bool SafeDeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return true;
                File.Delete(path);
                return !File.Exists(path);
            }
            catch
            {
                return false;
            }
        }
    }
}
