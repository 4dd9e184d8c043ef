/*
 * Runs system commands chosen by an operation name. Shutdown, reboot and content update each pick
 * a Windows or non-Windows command and argument string, and a shared tail at the end starts that
 * process. Agent update instead writes the given URL to a file beside the updater and launches the
 * updater directly. Payload strings go through Sanitize before being placed inside quotes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using subscribe.Models;

namespace subscribe.Utility
{
    public class PowerManagement
    {
        public void DoOperation(string operation, string updateAgentUrl = null, ContentData data = null)
        {
            string cmd = string.Empty;
            string arg = string.Empty;
            string agentPath = string.Empty;
            string updaterPath = string.Empty;
            string updaterExePath = string.Empty;
            
            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

            switch (operation)
            {
                case "Shutdown":
                    cmd = (isWindows) ? "shutdown.exe" : "/usr/bin/sudo";
                    arg = (isWindows) ? "-s -t 1" : "/sbin/shutdown -h now";
                    Console.WriteLine(cmd + " " + arg);
                    break;
                case "Reboot":
                    cmd = (isWindows) ? "shutdown.exe" : "/usr/bin/sudo";
                    arg = (isWindows) ? "-r -t 1" : "/sbin/reboot -h now";
                    Console.WriteLine(cmd + " " + arg);

                    break;
                case "Update":
                    cmd = (isWindows) ? "C:/Users/USER/Documents/videoupdate.bat" : "/bin/sh";
                    // Data must be non-null here. Windows gets only the motion loop, while the
                    // other branch passes all three loops as separately quoted script arguments.
                    arg = (isWindows) ? "\"" + Sanitize(data.motionVideoLoop) + "\""
                                  : "/home/pi/TalvaLin/download.sh \"" + Sanitize(data.motionVideoLoop) + "\" \"" + Sanitize(data.stillVideoLoop) +"\" \"" + Sanitize(data.audioVideoLoop) +"\"";
                    Console.WriteLine(cmd + (string.IsNullOrEmpty(cmd)? "":" ") + arg);
                    break;
                // The updater starts here, and cmd and arg stay empty.
                case "UpdateAgent":
                    agentPath = Path.GetFullPath(@"../MMSAgentUpdater/newAgentPath.txt");
                    File.WriteAllText(agentPath, updateAgentUrl);
                    updaterPath = Path.GetFullPath(@"../MMSAgentUpdater/");
                    updaterExePath = Path.GetFullPath(@"../MMSAgentUpdater/MMSAgentUpdater.exe");
                    ProcessStartInfo startinfo = new ProcessStartInfo(updaterExePath);
                    startinfo.WorkingDirectory = updaterPath;
                    Process.Start(startinfo);
                    break;
                default:
                    break;
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(cmd, arg);
            // The process starts only when both command and argument are non-empty, so agent
            // update and unknown operations launch nothing here.
            if (!string.IsNullOrEmpty(cmd) && !string.IsNullOrEmpty(arg)) Process.Start(startInfo);       
        }

        /// <summary>
        /// Removes double quotes so a value cannot end its surrounding quotes, and trims trailing
        /// backslashes so the closing quote is not escaped; null stays null. Example: a"b\ becomes
        /// ab.
        /// </summary>
        private static string Sanitize(string value)
        {
            return value?.Replace("\"", string.Empty).TrimEnd('\\');
        }
    }
}
