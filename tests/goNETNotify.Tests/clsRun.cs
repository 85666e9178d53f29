// Starts the built program, and the hosts it talks to, as child processes, as a user does.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace goNETNotify.Tests
{
    public static class clsRun
    {
        public static readonly string strOutDir = AppContext.BaseDirectory;

        // run goNETNotify with these arguments: its exit code and all that it printed
        public static (int intExitCode, string strOutput) Program(params string[] strArgs)
        {
            // Both streams are captured so the returned text holds everything the program printed.
            ProcessStartInfo objInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            objInfo.ArgumentList.Add(Path.Combine(strOutDir, "goNETNotify.dll"));
            foreach (string strArg in strArgs)
            {
                objInfo.ArgumentList.Add(strArg);
            }

            // the GSM modem stand-in's serial lines (no effect on anything but a pty)
            objInfo.Environment["LD_PRELOAD"] = Path.Combine(strOutDir, "modemlines.so");

            using Process objProcess = Process.Start(objInfo);
            // Standard error is read asynchronously while standard output is read to the end.
            // Reading one pipe to the end first could leave the child blocked on the other, full
            // pipe.
            var tskError = objProcess.StandardError.ReadToEndAsync();
            string strOutput = objProcess.StandardOutput.ReadToEnd();
            objProcess.WaitForExit();
            return (objProcess.ExitCode, strOutput + tskError.Result);
        } // Program

        // start a host in the background, and wait until it is ready
        public static Process Host(Func<bool> fnReady, string strFile, params string[] strArgs)
        {
            Process objProcess = Process.Start(new ProcessStartInfo(strFile, strArgs));
            for (int i = 0; !fnReady(); i++)
            {
                // The loop gives up after 400 polls of 50 ms, about 20 seconds, or at once if the
                // host has already exited.
                if (i == 400 || objProcess.HasExited)
                {
                    throw new Exception("The host " + string.Join(" ", strArgs) + " did not start");
                }
                Thread.Sleep(50);
            }
            return objProcess;
        } // Host

        public static string TempDir()
        {
            // Each test instance gets its own directory, so files and logs never mix between
            // tests.
            return Directory.CreateTempSubdirectory("goNETNotify").FullName;
        } // TempDir

        // a loopback port that nothing listens on
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped again, so the port
            // is only known to be free at that moment.
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int intPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
            objListener.Stop();
            return intPort;
        } // FreePort

    } // clsRun
} // namespace
