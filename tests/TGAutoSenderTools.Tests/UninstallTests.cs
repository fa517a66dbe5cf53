/*
 * Checks the uninstaller under mono: with --silent it must end a running TGAutoSender beside its
 * app folder and have cmd.exe rmdir that folder, while answering its confirmation box with Return
 * must keep the folder and start no cmd.exe.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TGAutoSenderTools.Tests
{
    public class UninstallTests
    {
        private const string Title = "TG Auto Sender 反安裝";

        [Fact]
        public void Silent_EndsMainAppAndDeletesItsFolder()
        {
            string appDir = Tool.NewAppDir("Uninstall", "Uninstall.exe");
            string parent = Path.GetDirectoryName(appDir);
            string mainApp = Path.Combine(parent, "TGAutoSender");
            // Copying /bin/sleep gives a process called TGAutoSender that stays alive 60 seconds,
            // long enough to see whether the uninstaller ends it.
            File.Copy("/bin/sleep", mainApp);
            using Process running = Process.Start(mainApp, "60");

            var (exitCode, stderr) = Tool.Run(parent, Path.Combine(appDir, "Uninstall.exe"), new[] { "--silent" });

            Assert.Equal(0, exitCode);
            Assert.True(running.WaitForExit(5000), "TGAutoSender still runs");
            Assert.Contains("cmd.exe: rmdir /s /q " + appDir, stderr);
            Assert.False(Directory.Exists(appDir));
        }

        [Fact]
        public void AnsweredNo_KeepsFolder()
        {
            string appDir = Tool.NewAppDir("Uninstall", "Uninstall.exe");

            var (exitCode, stderr) = Tool.Run(appDir, Path.Combine(appDir, "Uninstall.exe"), new string[0], Title);

            Assert.Equal(0, exitCode);
            // With no cmd.exe line in standard error, no delete command was handed to cmd.exe.
            Assert.DoesNotContain("cmd.exe:", stderr);
            Assert.True(File.Exists(Path.Combine(appDir, "Uninstall.exe")));
        }
    }
}
