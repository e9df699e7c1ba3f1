/*
 * Installs one package through PackageManager and reports on it to a named pipe server inside an
 * app container. Main opens an appending log in the temp folder, takes the container SID from the
 * first argument, and starts the pipe connection without awaiting it, so install and connection
 * run at the same time. Progress percentages reach the pipe only once the shared writer field is
 * set. After the install, Main awaits the connection and sends one Successfully or Failed line,
 * judged from the installer's output, which it then logs.
 */
using PackageManagerCs;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace WinGetDownloader
{
    public class HPXMigration
    {
        static StreamWriter? writer;
        static PackageManager? packageManager;
        static string? sid;
        static NamedPipeClientStream? client = null;
        static StreamWriter? logWriter;

        private static async Task ConnectNamedPipeServer()
        {
            // For session 1 this gives Sessions\1\AppContainerNamedObjects\<sid>\mypipe, so sid
            // must be set before this runs.
            var pipePath = Constants.Sessions + "\\" + Process.GetCurrentProcess().SessionId + "\\" + Constants.AppContainerNamedObjects + "\\" + sid + "\\" + Constants.mypipe;
            try
            {
                logWriter?.WriteLine("[PipeClient] Pipe path: " + pipePath);

                client = new NamedPipeClientStream(
                    serverName: ".",
                    pipeName: pipePath,
                    direction: PipeDirection.InOut,
                    options: PipeOptions.Asynchronous);
                logWriter?.WriteLine("[PipeClient] SessionId: " + Process.GetCurrentProcess().SessionId + ", SID: " + sid);

                // On timeout ConnectAsync throws, which lands in the catch below and leaves writer
                // null.
                await client.ConnectAsync(5000); // Wait up to 5 seconds
                if (client.IsConnected)
                {
                    logWriter?.WriteLine("Connection established");

                    // AutoFlush sends each line at once; writer stays null on any failure, and
                    // Main checks for that before sending.
                    writer = new StreamWriter(client)
                    {
                        AutoFlush = true,
                    };
                }
                else
                {
                    logWriter?.WriteLine("Failed to establish connection");
                }
            }
            catch (Exception e)
            {
                // Errors are logged but not rethrown, so the task still completes and the install
                // goes on without reporting.
                logWriter?.WriteLine("Error in pipe client: " + e.Message);
            }
        }

        static string GetLogFilePath()
        {
            var tempFolder = Path.GetTempPath();
            var logFileName = "HPXMigrationLog.txt";
            return Path.Combine(tempFolder, logFileName);
        }

        public static async Task Main(string[] args)
        {

            var logFilePath = GetLogFilePath();
            // Append mode adds each run to the same file; AutoFlush keeps the log complete if the
            // process ends early.
            logWriter = new StreamWriter(logFilePath, true)
            {
                AutoFlush = true
            };

            logWriter.WriteLine("Started Main");

            // args[0] is the app container SID that the pipe path is built from.
            sid = args[0];
            // Awaited only after the install: installation starts while the pipe connects, so
            // early progress is dropped until writer is set, but the outcome is still sent.
            var connecting = ConnectNamedPipeServer();

            logWriter.WriteLine("Pre Install");

            packageManager = new PackageManager();
            // Callbacks that arrive before the connection is ready are dropped, not buffered.
            var result = await packageManager.InstallPackageById(Constants.HPXAppID, progress: (percent) =>
            {
                if (writer != null)
                {
                    logWriter.WriteLine($"Sending Progress - {percent}");
                    writer.WriteLine(percent.ToString());
                    writer.Flush();
                }
            });

            logWriter.WriteLine("Post Install");

            await connecting;
            if (writer != null && client != null)
            {
                // Success means "Successfully" in stdout or "already installed" in either stream;
                // anything else, empty output included, is reported as Failed.
                if (result.StdOut.Contains(Constants.Successfully) ||
                    result.StdErr.Contains(Constants.AlreadyInstalled) ||
                    result.StdOut.Contains(Constants.AlreadyInstalled))
                {
                    writer.WriteLine(Constants.Successfully);
                }
                else
                {
                    writer.WriteLine(Constants.Failed);
                }

                writer.Flush();
            }

            if (logWriter != null)
            {
                // The raw output is logged after the pipe message, so the server gets the result
                // first.
                logWriter.WriteLine("Output");
                logWriter.WriteLine(result.StdErr);
                logWriter.WriteLine(result.StdOut);
                logWriter.Flush();
            }

            logWriter.WriteLine("Ended Main");
        }
    }
}
