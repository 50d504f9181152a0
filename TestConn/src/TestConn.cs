/*
 * Runs a diagnostic for the Db2 .NET provider. Main first parses the command line into static
 * settings. It then loads the provider assembly from the application's base directory and reports
 * its version, and looks for license and db2dsdriver.cfg files in the clidriver folder. In verbose
 * mode it also prints keyword defaults, tracing steps and the installed .NET runtimes. It then
 * reports the runtime and OS, and tries to open one connection only when a connection string was
 * given. All report text goes through WriteData, so ParseArguments must run first for that text to
 * reach a chosen file.
 */
using System;
using System.IO;
using IBM.Data.Db2;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TestConn
{
    class TestConn
    {
       
        /// <summary>
        /// Set by ParseArguments to the last accepted non-option argument; if it stays empty, no
        /// connection is attempted.
        /// </summary>
        static string connectionString = "";
        /// <summary>
        /// Set together with outputtoFile only when -f is followed by a value. Any WriteData call
        /// made before that point still goes to the console.
        /// </summary>
        static string outputFilename = "";
        static bool outputtoFile = false;
        /// <summary>
        /// Set by -v or -verbose; adds the keyword, tracing and runtime sections.
        /// </summary>
        static bool verbose = false;

        static void Main(string[] args)
        {
            
            // Written straight to the console before parsing, so it never goes to the output file.
            Console.WriteLine("Usage : TestConn \"<ConnectionString>\" -f \"<FileName>\" -v\n\tUse -v for Verbose (optional), -f for specifying the file name(optional)");
            ParseArguments(args);

            // The provider DLL and the clidriver folder are both looked up relative to this base
            // directory.
            string dllPath = Thread.GetDomain().BaseDirectory;
            string dllName = Path.Combine(dllPath, "IBM.Data.Db2.dll");
            // LoadFrom throws if the DLL is absent; nothing here catches that, so the run stops
            // before any later checks.
            Assembly.LoadFrom(dllName);

            var versionInfo = FileVersionInfo.GetVersionInfo(dllName).ToString();
            // Each line of the version description is prefixed with a tab to indent it under the
            // heading.
            WriteData("\n Assembly info \n" + string.Join(Environment.NewLine, versionInfo.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Select(line => "\t" + line)));

            string db2_extract_path = dllPath + "clidriver" + Path.DirectorySeparatorChar;
            string lic_path = db2_extract_path + "license" + Path.DirectorySeparatorChar;
            string db2cfgPath;

            WriteData("\nLooking for license file at " + lic_path);
            // Checking that the folder exists first gives an empty array rather than the exception
            // GetFiles would raise. The search includes subfolders.
            var licFiles = Directory.Exists(lic_path) ? Directory.GetFiles(lic_path, "*.lic", SearchOption.AllDirectories) : new string[0];
            // When several .lic files exist, only the first one returned is reported.
            if (licFiles != null && licFiles.Count() > 0) {
                WriteData("\tDb2Connect License file is  " + licFiles[0]);
            }
            else {
                WriteData("\tNo Db2Connect license file found");
            }
            WriteData("\nComplete list of Db2 .NET provider connection strings : \n\thttps://www.ibm.com/docs/en/db2/11.5?topic=properties-connectionstring \n");
            db2cfgPath = db2_extract_path + "cfg" + Path.DirectorySeparatorChar;
            WriteData("\nLooking for db2dsdriver.cfg file at " + db2cfgPath); 
            // Only the file's presence is checked; its contents are not read.
            if (File.Exists(db2cfgPath+"db2dsdriver.cfg"))
            {
                 WriteData("\tdb2dsdriver.cfg file found at "+  db2cfgPath);
            }
            else
            {
               WriteData("\tNo db2dsdriver.cfg file found");
            }

            if (verbose)
            {

                WriteData("\nList of frequently used keywords ");
                WriteData("-------------------------------- ");
                WriteData("\tConnection Lifetime : Default value 60 seconds ");
                WriteData("\tConnection Timeout | Connect Timeout | Timeout :  Default value 0 No limit ");
                WriteData("\tFetchBufferSize : Default value 64kb ");
                WriteData("\tMax Pool Size : Default No Limit ");
                WriteData("\tMin Pool Size Default value 0");
                WriteData("\tPooling Default value true ");
                WriteData("\tQueryTimeout Default value 60 seconds ");
                WriteData("\tSecurity : Allowed value is SSL");
                WriteData("-------------------------------- ");
                WriteData("\ndb2tracing instructions :");
                WriteData("-------------------------");
                WriteData("\thttps://www.ibm.com/docs/en/db2/11.1?topic=commands-db2trc-trace");
                WriteData("\thttps://www.ibm.com/support/pages/db2-how-collect-db2-trace-using-db2trc-command");
                WriteData("\n\t1. Open a command prompt with adminstrator priveleges from clidriver\\bin\\ on windows and clidriver\\adm\\ on non-windows platform");
                WriteData("\t2. db2tr on -f t.dmp");
                WriteData("\t3. run the application to trace");
                WriteData("\t4. db2tr off");
                WriteData("\t5. db2tr flw t.dmp t.flw");
                WriteData("\t6. db2tr fmt t.dmp t.fmt");
                WriteData("-------------------------");
                WriteData("\nPlease refer to below blog for db2tacing on Azure");
                WriteData("\thttps://community.ibm.com/community/user/datamanagement/blogs/example-user/2021/07/27/steps-to-create-traces-for-different-db2-net-provi\n"); 
                WriteData("\nChecking .NET installation: ");
                // Runs only in verbose mode, after the static help text.
                CheckDotnetVersions();
            }
            
            // Wrapped so a failure reading runtime information is reported and the connection test
            // still runs.
            try
            {
                WriteData("\nSystem Architecture: ");
                WriteData("\n\tThe framework used by the tool: " + RuntimeInformation.FrameworkDescription);
                WriteData("\n\tThe platform architecture on which the current tool is running on: " + RuntimeInformation.OSArchitecture.ToString());
                WriteData("\n\tThe The OS on which the current tool is running on: " + RuntimeInformation.OSDescription);
            }
            catch (Exception ex) {
                WriteData("\nIssues in printing system architecture, .NET installation may have some issues: " + ex.Message);
            }
            

           // With no connection string the tool only inspects the installation.
           if (connectionString!= null && connectionString.Length >0) {
                WriteData("\nTrying to establish connection");
                try
                {
                    // The using block closes the connection right after the server version is
                    // read. Errors from an invalid string or from Open are both caught below and
                    // only their message is written.
                    using (var conn = new DB2Connection(connectionString))
                    {
                        conn.Open();
                        WriteData("\tOpened connection and server version is " + conn.ServerVersion);
                    }
                }
                catch (Exception ex)
                {
                    WriteData("\tSome issue in opening connection: \n " + ex.Message);
                }
            }            

            WriteData("\nCompleted TestConn");
        }

        /// <summary>
        /// Walks the arguments once. Lowercasing makes the option names case-insensitive, so -F and
        /// -V also match.
        /// </summary>
        static void ParseArguments(string[] args)
        {
            // These help words are reported as unknown instead of being taken as a connection
            // string, with case ignored.
            var ignoreList = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "help", "?", "??" };
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant()) {

                    case "-f":
                        // A trailing -f with no value leaves output on the console and reports the
                        // missing name.
                        if (i + 1 < args.Length)
                        { 
                            outputtoFile = true;
                            // The pre-increment consumes the filename so the loop does not read it
                            // again. For example, {-f, out.txt, -v} sends output to out.txt and
                            // enables verbose mode.
                            outputFilename = args[++i];
                            Console.WriteLine("Output will be written to file: " + outputFilename);
                        }
                        else
                            WriteData("Missing filename after -f option.");
                        break;

                    case "-v":
                    case "-verbose":
                         verbose = true;
                        break;

                    default:
                        // Empty values, unrecognised dash options and help words are rejected.
                        // Anything else becomes the connection string, and a later one replaces an
                        // earlier one.
                        if (string.IsNullOrEmpty(args[i]) || args[i].StartsWith("-") || ignoreList.Contains(args[i]))
                        {
                            WriteData("Unknown argument: " + args[i]);
                            break;
                        }
                        connectionString = args[i];
                        WriteData("The connection string is provided.");
                        break;

                }
            }
        }

        //**********************************************************************
        //  CheckDotnetVersions()
        //  To check the dotnet versions installed 
        //**********************************************************************

        static void CheckDotnetVersions()
        {
            // Runs "dotnet --list-runtimes", found through the PATH, without a shell so its output
            // can be redirected. Each line it prints is written indented by a tab.
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.CreateNoWindow = false;
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;

            processStartInfo.FileName = "dotnet"; // Will be available in Path
            // This later assignment wins, so no window is created.
            processStartInfo.CreateNoWindow = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.Arguments = "--list-runtimes";

            try
            {
                // Start throws when dotnet cannot be found; the catch below reports that as an
                // error message.
                using (Process exeProcess = Process.Start(processStartInfo))
                {
                    if (exeProcess == null)
                    {
                        WriteData("Dotnet process failed to start.");
                        return;
                    }
                    // Both pipes are drained before waiting, so a full pipe cannot block dotnet.
                    exeProcess.BeginErrorReadLine();
                    var versionInfo = exeProcess.StandardOutput.ReadToEnd();
                    exeProcess.WaitForExit();
                    // Splits on the platform newline and indents each line, e.g. "A\nB" becomes
                    // "\tA\n\tB" on Linux.
                    versionInfo = string.Join(Environment.NewLine, versionInfo.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Select(line => "\t" + line));
                    WriteData(versionInfo ?? "dotnet process returns null");
                }
            }
            catch (Exception ex)
            {
                // Any failure here is reported, and Main continues with the system architecture
                // section.
                WriteData("\nError checking .NET versions " + ex.Message);
            }
        }

        //**********************************************************************
        //  WriteData(string data)
        //  To write to Console or File output stream
        //**********************************************************************
        static void WriteData(string data)
        {
            // Each call opens, appends and closes the file. The file is created if absent, and
            // text from earlier runs is kept.
            if (outputtoFile)
            {
                System.IO.File.AppendAllText(outputFilename, data + "\n");
            }
            else Console.WriteLine(data); 
        }//end of WriteData

    }
}
