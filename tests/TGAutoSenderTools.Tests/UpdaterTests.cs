/*
 * Checks the updater under mono: given an existing zip and launch options, it writes
 * _run_update.cmd into its app folder with one set line per option and runs it through cmd.exe
 * with call; a missing zip, or only --version, shows its box and writes no script.
 */
using System.IO;
using Xunit;

namespace TGAutoSenderTools.Tests
{
    public class UpdaterTests
    {
        private const string Title = "TG Auto Sender Updater";

        [Fact]
        public void StartedByMainApp_WritesUpdateScriptAndHandsItToCmd()
        {
            string appDir = Tool.NewAppDir("TGAutoSenderUpdater", "TGAutoSenderUpdater.exe");
            File.WriteAllText(Path.Combine(appDir, "TGAutoSender_Portable.zip"), "zip");

            var (exitCode, stderr) = Tool.Run(appDir, Path.Combine(appDir, "TGAutoSenderUpdater.exe"), new[] {
                "--zip", "./TGAutoSender_Portable.zip", "--version", "2.0.1", "--main", "TG&\"Sender.exe", "--pid", "1234" });

            Assert.Equal(0, exitCode);
            string scriptPath = Path.Combine(appDir, "_run_update.cmd");
            string script = File.ReadAllText(scriptPath);
            Assert.Contains("set \"APPDIR=" + appDir + "\"", script);
            Assert.Contains("set \"ZIP=./TGAutoSender_Portable.zip\"", script);
            // The --main value TG&"Sender.exe loses its double quote but keeps the ampersand:
            // inside set "NAME=value" an & is literal, while a quote would end the quoted part.
            Assert.Contains("set \"MAIN=TG&Sender.exe\"", script);
            Assert.Contains("set \"VERSION=2.0.1\"", script);
            Assert.Contains("set \"PID=1234\"", script);
            Assert.Contains("cmd.exe: call " + scriptPath, stderr);
        }

        /// <summary>
        /// A missing zip ends with exit code 1 and only --version ends with 0; in both cases Tool
        /// presses Return on the box.
        /// </summary>
        [Theory]
        [InlineData(1, new[] { "--zip", "./missing.zip", "--version", "2.0.1" })]
        [InlineData(0, new[] { "--version", "2.0.1" })]
        public void WithoutDownloadedZipOrLaunchOptions_ShowsBoxAndWritesNoScript(int expectedExitCode, string[] args)
        {
            string appDir = Tool.NewAppDir("TGAutoSenderUpdater", "TGAutoSenderUpdater.exe");

            var (exitCode, stderr) = Tool.Run(appDir, Path.Combine(appDir, "TGAutoSenderUpdater.exe"), args, Title);

            Assert.Equal(expectedExitCode, exitCode);
            Assert.False(File.Exists(Path.Combine(appDir, "_run_update.cmd")));
            Assert.DoesNotContain("cmd.exe:", stderr);
        }
    }
}
