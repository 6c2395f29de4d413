/*
 * These tests check that Program.Main rejects a wrong argument count, and that
 * PathHelper.CheckPathRedirection tells a real folder from a symbolic link to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Torritix.Client.Framework.Security;
using Xunit;

namespace Torritix.Client.Framework.UserProcess.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainRequiresExactlyOneArgument()
        {
            // An empty array must give an ArgumentException with exactly this message.
            Assert.Equal("invalid number of arguments", Assert.Throws<ArgumentException>(() => Program.Main(new string[0])).Message);
        }

        [Fact]
        public void PathHelperRefusesASymlinkedFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "real"));
            File.WriteAllText(Path.Combine(root, "real", "UserProcess.exe"), "");
            // Needs an ln tool on PATH; "link" points to "real" by a relative target inside root.
            Process.Start(new ProcessStartInfo("ln", "-s real link") { WorkingDirectory = root, UseShellExecute = false }).WaitForExit();

            Assert.Equal(PathRedirectionReturn.Success, PathHelper.CheckPathRedirection(Path.Combine(root, "real", "UserProcess.exe")));
            // The file is reachable through both paths, but the one through the link is reported
            // as redirected.
            Assert.Equal(PathRedirectionReturn.RedirectionDetected, PathHelper.CheckPathRedirection(Path.Combine(root, "link", "UserProcess.exe")));
            // Cleanup only runs when both asserts pass.
            Directory.Delete(root, true);
        }
    }
}
