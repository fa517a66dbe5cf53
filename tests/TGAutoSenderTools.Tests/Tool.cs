using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace TGAutoSenderTools.Tests
{
    /// <summary>Runs a built tool with mono from a fresh app folder, stubs/ first on PATH.</summary>
    internal static class Tool
    {
        private static readonly string Root = FindRoot();

#if DEBUG
        private const string Configuration = "Debug";
#else
        private const string Configuration = "Release";
#endif

        /// <summary>Copies the built exe into a new app folder inside a new temporary folder.</summary>
        public static string NewAppDir(string project, string exeName)
        {
            string appDir = Path.Combine(Path.GetTempPath(), "tgas-" + Guid.NewGuid().ToString("N"), "TG 自動發送");
            Directory.CreateDirectory(appDir);
            File.Copy(Path.Combine(Root, project, "bin", Configuration, "net48", exeName), Path.Combine(appDir, exeName));
            return appDir;
        }

        /// <summary>
        /// Runs the exe and, when boxTitle is given, answers that message box with the key.
        /// Standard error is read to its end, so a cmd.exe the tool started has finished too.
        /// </summary>
        public static (int ExitCode, string Stderr) Run(string workDir, string exePath, string[] args, string boxTitle = null, string key = "Return")
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono") { WorkingDirectory = workDir, RedirectStandardError = true };
            psi.ArgumentList.Add(exePath);
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            // As on Windows, where the default (ANSI) encoding is not UTF-8.
            psi.Environment["LC_ALL"] = "C";
            psi.Environment["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using Process tool = Process.Start(psi);
            var stderr = tool.StandardError.ReadToEndAsync();
            if (boxTitle != null)
            {
                Answer(boxTitle, key);
            }
            bool done = tool.WaitForExit(60000) && stderr.Wait(60000);
            if (!done)
            {
                tool.Kill(true);
            }
            Assert.True(done, "the tool did not finish");
            return (tool.ExitCode, stderr.Result);
        }

        private static void Answer(string title, string key)
        {
            // Mono stores WM_NAME as Latin-1 text of the title's UTF-8 bytes, and xdotool matches that.
            string storedTitle = Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(title));
            ProcessStartInfo psi = new ProcessStartInfo("xdotool");
            foreach (string arg in new[] { "search", "--sync", "--name", "^" + storedTitle + "$", "key", "--window", "%1", key })
            {
                psi.ArgumentList.Add(arg);
            }
            using Process xdotool = Process.Start(psi);
            if (!xdotool.WaitForExit(60000))
            {
                xdotool.Kill();
            }
            Assert.True(xdotool.HasExited && xdotool.ExitCode == 0, "no box titled " + title);
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "cmd.exe")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }
    }
}
