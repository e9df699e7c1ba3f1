/*
 * Each test runs the built program as a child process with the SID as its argument, with PATH,
 * TMPDIR and the WINGET_* variables pointed at the stubs and a fresh temp folder. It then opens
 * the pipe server the program connects to and collects each line sent until the pipe closes.
 * Dispose deletes that temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Xunit;

namespace WinGetDownloader.Tests
{
    /// <summary>
    /// Plays the launching app: hosts the pipe, runs the built program against the winget stand-in
    /// and reads what it replies.
    /// </summary>
    public class HPXMigrationTests : IDisposable
    {
        const string Sid = "S-1-15-2-11";
        /// <summary>
        /// Four directories above the test output folder.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        readonly string temp = Directory.CreateTempSubdirectory().FullName;

        List<string> Run(string? source = null, bool listen = true, int listenAfter = 0)
        {
            var info = new ProcessStartInfo("dotnet", [typeof(HPXMigration).Assembly.Location, Sid]);
            info.Environment["TMPDIR"] = temp;
            // The ':' separator puts the stubs first, so their winget shadows any other.
            info.Environment["PATH"] = Stubs + ":" + info.Environment["PATH"];
            info.Environment["WINGET_SOURCE"] = source ?? Path.Combine(Stubs, "packages");
            info.Environment["WINGET_ROOT"] = Path.Combine(temp, "root");
            var name = $"Sessions\\{Process.GetCurrentProcess().SessionId}\\AppContainerNamedObjects\\{Sid}\\mypipe";
            using var program = Process.Start(info)!;
            Thread.Sleep(listenAfter);
            // On Unix, .NET backs a pipe named N with a socket file at temp path + "CoreFxPipe_" +
            // N, and TMPDIR sets that temp path for the program too.
            using var server = listen ? new NamedPipeServerStream(Path.Combine(temp, "CoreFxPipe_" + name)) : null;
            var replies = new List<string>();
            if (server != null)
            {
                // A false result after 30 seconds fails the test instead of hanging.
                Assert.True(server.WaitForConnectionAsync().Wait(30000));
                using var reader = new StreamReader(server);
                while (reader.ReadLine() is { } line)
                {
                    replies.Add(line);
                }
            }

            Assert.True(program.WaitForExit(30000));
            return replies;
        }

        [Fact]
        public void FreshInstallSendsAscendingPercentsThenSuccess()
        {
            var replies = Run();
            // For ["10","55","100","Successfully"], percents is [10,55,100], which is ascending
            // and ends at 100. Equal values are allowed.
            var percents = replies.SkipLast(1).Select(int.Parse).ToList();
            Assert.Equal("Successfully", replies.Last());
            Assert.Equal(percents.Order(), percents);
            Assert.Equal(100, percents.Last());
        }

        [Fact]
        public void AlreadyInstalledPackageCountsAsSuccess()
        {
            // Installs into WINGET_ROOT, so the next two runs find the package present. The
            // two-second delay still expects the reply.
            Run();
            Assert.Equal(["Successfully"], Run());
            Assert.Equal(["Successfully"], Run(listenAfter: 2000));
        }

        [Fact]
        public void PackageMissingFromSourceFails()
        {
            // The empty temp folder holds no package.
            Assert.Equal(["Failed"], Run(source: temp));
        }

        [Fact]
        public void WithoutListenerInstallStillRunsAndIsLogged()
        {
            Run(listen: false);
            var log = File.ReadAllText(Path.Combine(temp, "HPXMigrationLog.txt"));
            Assert.Contains("Post Install", log);
            Assert.Contains("Successfully installed", log);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }
    }
}
