/*
 * Runs the built TestConn tool as a child process and checks what it prints. One test passes a
 * connection string with "-f" and "-v" and reads the diagnostics written to the file, ending in a
 * connection error. The other passes an unknown option and a "-f" with no name, and checks that no
 * keyword list or connection attempt appears.
 */
using System.Diagnostics;

namespace TestConn.Tests;

public class TestConnTests
{
    // Runs the built tool from the test's output folder, where the build also puts
    // IBM.Data.Db2.dll and the provider's clidriver, as a person runs it from its own folder.
    private static string Run(params string[] args)
    {
        var dir = AppContext.BaseDirectory;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(dir, "TestConn.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        // On Linux the loader finds the provider's native clidriver libraries through this path.
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(dir, "clidriver", "lib");
        using var process = Process.Start(start)!;
        // Standard output is drained in the background so that a full pipe cannot block the child
        // before WaitForExit returns.
        var output = process.StandardOutput.ReadToEndAsync();
        // A run that takes longer than 120 seconds fails the test.
        Assert.True(process.WaitForExit(120_000));
        // Standard error is read only after exit and is appended after standard output, so the two
        // streams are not interleaved.
        return output.Result + process.StandardError.ReadToEnd();
    }

    [Fact]
    public void VerboseRunWithConnectionStringWritesDiagnosticsAndConnectionErrorToFile()
    {
        // A new GUID in the name keeps parallel or repeated runs from sharing one output file.
        var file = Path.Combine(Path.GetTempPath(), $"testconn-{Guid.NewGuid():N}.txt");
        try
        {
            // Port 1 on localhost, with a 5 second connect timeout, is expected to give the "Some
            // issue in opening connection" message asserted below.
            var console = Run("Database=sample;Server=localhost:1;UID=u;PWD=p;Connect Timeout=5", "-f", file, "-v");

            Assert.Contains("Output will be written to file: " + file, console);
            var text = File.ReadAllText(file);
            Assert.Contains("Assembly info", text);
            Assert.Contains("IBM.Data.Db2.dll", text);
            Assert.Contains("No Db2Connect license file found", text);
            Assert.Contains("No db2dsdriver.cfg file found", text);
            Assert.Contains("List of frequently used keywords", text);
            Assert.Contains("Microsoft.NETCore.App", text);
            Assert.Contains("The platform architecture on which the current tool is running on", text);
            Assert.Contains("Some issue in opening connection", text);
            // The file must end with a line feed alone, not CRLF.
            Assert.EndsWith("Completed TestConn\n", text);
        }
        finally
        {
            // The finally block deletes the file even when an assertion fails; File.Delete does
            // not throw if the file was never created.
            File.Delete(file);
        }
    }

    [Fact]
    public void MissingFileNameAndUnknownArgumentAreReportedAndNoConnectionIsTried()
    {
        // "-f" is the last argument, so no file name follows it.
        var output = Run("-x", "-f");

        Assert.Contains("Unknown argument: -x", output);
        Assert.Contains("Missing filename after -f option.", output);
        Assert.DoesNotContain("List of frequently used keywords", output);
        Assert.DoesNotContain("Trying to establish connection", output);
        Assert.Contains("Completed TestConn", output);
    }
}
