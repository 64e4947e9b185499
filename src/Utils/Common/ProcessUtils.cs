/*
 * Launches, terminates and queries external programs through System.Diagnostics.Process, logging
 * through Debugger instead of throwing. Every method catches its own exceptions, so a failure
 * shows only as a log entry, a false result or no effect. Closing and the window-title check match
 * processes by a substring of their name, while the running check looks up an exact name; the
 * title check reads each matching main window's text through User32API.GetWindowName.
 */
using System.IO;
using System.Linq;
using Process = System.Diagnostics.Process;

namespace CalneVio.Utils.Common
{
    public class ProcessUtils
    {
        /// <summary>
        /// 开启程序
        /// </summary>
        /// <param name="path"></param>
        /// <param name="args"></param>
        public static void StartApplication(string path, string args = null)
        {
            try
            {
                string argsText = string.IsNullOrEmpty(args) ? "" : ", args: " + args;
                Debugger.Log("开启程序：" + path + argsText);
                if (!File.Exists(path))
                {
                    Debugger.LogError("StartApplication: path not exist");
                    return;
                }
                Process process = new Process { StartInfo = { FileName = path, Arguments = args } };
                process.Start();
                // Close and Dispose release only this component's handle on the started process;
                // the launched program keeps running on its own.
                process.Close();
                process.Dispose();
            }
            catch (System.Exception e)
            {
                Debugger.LogError("StartApplication, " + path + ": " + e);
            }
        }

        /// <summary>
        /// 关闭程序
        /// </summary>
        /// <param name="appName"></param>
        public static void CloseApplication(string appName)
        {
            try
            {
                // Matching is a case-sensitive substring test, so "pad" matches "notepad" and
                // every other process whose name contains it.
                var processes = Process.GetProcesses().Where(p => p.ProcessName.Contains(appName)).ToList();
                if (processes.Count > 0)
                {
                    Debugger.Log("关闭程序：" + appName);
                    // If one Kill throws, the exception leaves ForEach and the remaining processes
                    // are not killed.
                    processes.ForEach(p => p.Kill());
                }
            }
            catch (System.Exception e)
            {
                Debugger.LogError("StopApplication: " + e);
            }
        }

        public static bool IsApplicationRunning(string appName)
        {
            bool running = false;
            try
            {
                // GetProcessesByName needs the exact process name without the ".exe" extension,
                // unlike the substring matching in the other methods.
                running = Process.GetProcessesByName(appName).Length != 0;
            }
            catch (System.Exception e)
            {
                Debugger.LogError("IsApplicationRunning: " + e);
            }
            return running;
        }

        public static bool IsWindowNameContains(string appName, string content)
        {
            bool contains = false;
            try
            {
                // Any stops at the first matching title; an exception from any process, such as
                // reading its MainWindowHandle, ends the whole check with false.
                contains = Process.GetProcesses()
                    .Where(p => p.ProcessName.Contains(appName))
                    .Any(p => User32API.GetWindowName(p.MainWindowHandle).Contains(content));
            }
            catch (System.Exception e)
            {
                Debugger.LogError("IsWindowNameContains: " + e);
            }
            return contains;
        }
    }
}
