using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace monitor
{
    using System.Threading;

    /// <summary>
    /// Keeps two companion programs running: one instance starts a background loop that relaunches
    /// either program whenever no process for it is found.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Folder the executable was loaded from; the relaunched programs are looked for here and
        /// run with it as their working directory.
        /// </summary>
        public static String WorkPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Returns the first other process sharing this process's name, or null, when the executing
        /// assembly's location (slashes turned to backslashes) equals the current process's main
        /// module file name.
        /// </summary>
        public static Process RunningInstance()
        {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);

            //遍历正在有相同名字运行的例程
            foreach (Process process in processes)
            {

                //忽略现有的例程
                if (process.Id != current.Id)
                {

                    //确保例程从EXE文件运行
                    if (Assembly.GetExecutingAssembly().Location.Replace("/", "\\") == current.MainModule.FileName)
                    {
                        //返回另一个例程实例
                        return process;
                    }

                }
            }


            //没有其他的例程
            return null;
        }
        /// <summary>
        /// A second copy exits at once; otherwise Main returns after starting the loop thread,
        /// which as a foreground thread keeps the process alive.
        /// </summary>
        static void Main(string[] args)
        {
            if (RunningInstance() != null) return;
            Thread t=new Thread(CheckAndRunMonitor);
            t.Start();
            
        }

        /// <summary>
        /// The processes that run the named program. Under Mono every other Mono process is named
        /// after the runtime (mono-sgen), so there the program is also found by the exe in its
        /// command line.
        /// </summary>
        static Process[] GetProcessesByName(string name)
        {
            // Matches by process name come first, so a process may be listed twice; callers only
            // test whether the list is empty.
            List<Process> processes = new List<Process>(Process.GetProcessesByName(name));
            if (Directory.Exists("/proc"))
            {
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    try
                    {
                        // The command line is NUL-separated, so any argument whose file name is,
                        // say, IP_DataReceiver.exe counts; backslashes are normalised so
                        // Windows-style paths match too.
                        if (Array.Exists(File.ReadAllText(dir + "/cmdline").Split('\0'), a => Path.GetFileName(a.Replace('\\', '/')) == name + ".exe"))
                        {
                            // Entries under /proc without a cmdline file or a numeric name throw
                            // and are skipped by the empty catch.
                            processes.Add(Process.GetProcessById(int.Parse(Path.GetFileName(dir))));
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            return processes.ToArray();
        }

        /// <summary>
        /// Never returns; each pass checks both programs independently.
        /// </summary>
        static void CheckAndRunMonitor()
        {
            while (true)
            {
                Process[] myProcesses = GetProcessesByName(@"IP_DataReceiver");
                //检查IP_DataReceiver例程是否运行
                if (myProcesses.Length <= 0)
                {
                    //创建process对象启动IP_DataReceiver
                    Process theProcess = new Process();
                    theProcess.StartInfo.FileName = WorkPath + @"\IP_DataReceiver.exe";
                    theProcess.StartInfo.WorkingDirectory = WorkPath;
                    try
                    {
                      
                        // A failed start is ignored; the next pass tries again.
                        theProcess.Start();
                    }
                    catch (Exception ex)
                    { }
                }
                //检查OGPAnalyzer例程是否运行
                myProcesses = GetProcessesByName(@"WELLARENAnalyzer");
                if (myProcesses.Length <= 0)
                {
                    //创建process对象启动OGPAnalyzer
                    Process theProcess = new Process();
                    theProcess.StartInfo.FileName = WorkPath + @"\WELLARENAnalyzer.exe";
                    theProcess.StartInfo.WorkingDirectory = WorkPath;
                    try
                    {

                        theProcess.Start();
                    }
                    catch (Exception ex)
                    { }
                }

                // Ten seconds between passes.
                Thread.Sleep(10000);
            }
        }
    }
}
