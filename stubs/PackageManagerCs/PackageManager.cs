// Stand-in for the PackageManagerCs library, which no registry serves: only what WinGetDownloader calls.
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PackageManagerCs
{
    /// <summary>
    /// The whole output of one winget run.
    /// </summary>
    public record PackageResult(string StdOut, string StdErr);

    /// <summary>
    /// Drives the winget command line found on PATH.
    /// </summary>
    public class PackageManager
    {
        /// <summary>
        /// Runs <c>winget install --id id</c>, calling progress with each percent a line of its output shows.
        /// </summary>
        public async Task<PackageResult> InstallPackageById(string id, Action<int>? progress = null)
        {
            var info = new ProcessStartInfo("winget", ["install", "--id", id])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(info)!;
            var stdErr = process.StandardError.ReadToEndAsync();
            var stdOut = new StringBuilder();
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                stdOut.AppendLine(line);
                var percent = Regex.Match(line, @"(\d+)\s*%");
                if (percent.Success)
                {
                    progress?.Invoke(int.Parse(percent.Groups[1].Value));
                }
            }

            await process.WaitForExitAsync();
            return new PackageResult(stdOut.ToString(), await stdErr);
        }
    }
}
