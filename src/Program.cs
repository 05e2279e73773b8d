/*
 * Runs a list of programs one after another from the command line and logs each step to a text
 * file. Main reads the flags and checks each /app path through cLaunchApp.ParsingPathName. It
 * stores up to 32 of them, then starts them in order with one Process object, waiting for each to
 * exit. Relative app paths resolve against the executable's folder, because the current directory
 * is set there before parsing. When logging is on, .bat and .cmd scripts are copied into the log
 * after they run, and /viewlog opens the log in Notepad at the end.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace CallInst
{
    class Program
    {
        static int Main(string[] args)
        {
            string SavFolder = OperatingSystem.IsWindows() ? "c:\\system.sav" : "/system.sav";
            // Default log path, such as c:\system.sav\logs\callinst.log on Windows; /log can
            // replace it part way through parsing, so entries written before that flag stay in the
            // default file.
            string TmpFolder = Path.Combine(SavFolder, "logs", "callinst.log");
            string TmpDir;
            bool bTimeLog = true;
            bool viewlog_flg = false;
            bool bHideApp = false;

            if (args.Length == 0)
            {
                ShowUsage();
                return 1;
            }

            int AppCount = 0;
            // Fixed capacity: a 33rd /app makes Main return 1.
            cLaunchApp[] AppCollect = new cLaunchApp[32];

            Process cmd;


            //Check Current Folder
            string currExePath = Process.GetCurrentProcess().MainModule.FileName;

            DirectoryInfo d = new DirectoryInfo(SavFolder);
            if (!d.Exists)
            {
                d.Create();
                // The hidden attribute is applied only when the folder is created here, not to an
                // existing one.
                d.Attributes = FileAttributes.Hidden;
            }
            // File.AppendText can create the log file but not its folder, so the default log's
            // folder is made here; a folder given with /log must already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(TmpFolder));

            if (bTimeLog)
            {
                LogAppend(false, TmpFolder, "Get Working Directory: " + currExePath);
            }

            //Set CurrentFolder;
            TmpDir = Path.GetDirectoryName(currExePath);
            // ParsingPathName prefixes relative names with the current directory, so this step
            // makes /app paths relative to the executable's folder rather than the caller's.
            Directory.SetCurrentDirectory(TmpDir);
            if (bTimeLog)
                LogAppend(false, TmpFolder, "Set Working Directory: " + TmpDir);


            for (int i = 0; i < args.Length; i++)
            {
                string CurrFlg = args[i];
                switch (CurrFlg)
                {
                    case "/viewlog":
                        viewlog_flg = true;
                        break;
                    case "/f":
                        // Consumes the next argument as the /f value; /f given last has an empty value.
                        CurrFlg = i + 1 < args.Length ? args[++i] : "";
                        if (bTimeLog)
                            LogAppend(false, TmpFolder, "Get parameter: /f " + CurrFlg);
                        break;

                    case "/log":
                        if (i + 1 < args.Length)
                            TmpFolder = args[++i];
                        if (bTimeLog)
                            LogAppend(false, TmpFolder, "Get parameter: /log " + TmpFolder);
                        break;

                    case "/hide":
                        if (bTimeLog)
                            LogAppend(false, TmpFolder, "Get parameter:　/hide");
                        bHideApp = true;
                        break;

                    case "/s":
                        if (bTimeLog) LogAppend(false, TmpFolder, "Get parameter:　/s");

                        break;

                    case "/h":
                        if (bTimeLog) LogAppend(false, TmpFolder, "Get parameter:　/h");
                        ShowUsage();

                        break;
                    //-----------------------------
                    //                 Core
                    //-----------------------------

                    case "/app":
                        // Logs the raw text after /app before it is checked, so a failing path
                        // still shows in the log.
                        if (bTimeLog && i + 1 < args.Length) {
                            LogAppend(false, TmpFolder, "Parsing /app parameter: " + args[i + 1]);
                        }
                        // /app as the last argument is fatal and returns 1 without opening the
                        // log.
                        if (i + 1 >= args.Length)
                        {
                            if (bTimeLog)
                            {
                                LogAppend(false, TmpFolder, "no Prameter assign after /app!");
                            }
                            return 1;
                        }

                        // Checked before allocating so AppCollect[AppCount] never indexes past its end.
                        if (AppCount >= AppCollect.Length)
                        {
                            if (bTimeLog)
                            {
                                LogAppend(false, TmpFolder, "Exceed Max. App Launch Number = " + AppCount);
                                OpenLog(TmpFolder);
                            }
                            return 1;
                        }

                        AppCollect[AppCount] = new cLaunchApp();

                        // Moves past the path so the next step looks at the argument after it.
                        i = i + 1;
                        if (!AppCollect[AppCount].ParsingPathName(args[i]))
                        {
                            if (bTimeLog)
                                LogAppend(false, TmpFolder, "File Not Exist: " + args[i]);
                            if (bTimeLog)
                                LogAppend(false, TmpFolder, "Terminate !! ");
                            OpenLog(TmpFolder);
                            return 1;
                        }
                        else
                        {
                            if (bTimeLog)
                                LogAppend(false, TmpFolder, "File Check Exist: " + AppCollect[AppCount].AppName);
                        }

                        //捉 app 後的參數------------
                        if (i + 1 < args.Length)
                        {
                            // If the argument after the path is another known flag, the app gets
                            // an empty parameter and the flag is left for the outer loop to
                            // handle.
                            CurrFlg = args[i + 1];
                            switch (CurrFlg)
                            {
                                case "/app":
                                    AppCollect[AppCount].Param = "";
                                    break;
                                case "/h":
                                case "/s":
                                case "/f":
                                case "/log":
                                case "/viewlog":
                                    viewlog_flg = true;
                                    AppCollect[AppCount].Param = "";
                                    break;
                                default:
                                    // The whole next argument becomes the parameter string, so
                                    // several parameters must be quoted as one argument, e.g. /app
                                    // a.exe "-x 1".
                                    AppCollect[AppCount].Param = args[++i];
                                    break;
                            }
                        }
                        else
                        {
                            AppCollect[AppCount].Param = "";
                        }

                        if (bTimeLog)
                        {
                            LogAppend(false, TmpFolder, "Retrive /app full param: " + AppCollect[AppCount].AppName + " " + AppCollect[AppCount].Param);
                        }

                        // Increments only after a fully parsed entry, so AppCount counts valid
                        // apps.
                        AppCount++;
                        break;

                    default:
                        // Unknown flags swallow the next argument as their value.
                        i++;
                        break;
                }
            }

            if (bTimeLog)
            {
                // From here on, entries carry a timestamp (bTime true), which separates the launch
                // phase from parsing in the log.
                LogAppend(true, TmpFolder, "Star to Launch App one by one ....");
            }

            //------------------------
            //   應用程式啟動
            //------------------------
            cmd = new Process();

            // A single Process instance is reused, so StartInfo settings such as CreateNoWindow
            // carry over to every later app once set.
            for (int i = 0; i < AppCount; i++)
            {

                cmd.StartInfo.FileName = AppCollect[i].AppName;
                cmd.StartInfo.Arguments = AppCollect[i].Param;

                // AppName is fully qualified after parsing, so this yields the app's own folder,
                // which becomes its working directory.
                TmpDir = Path.GetDirectoryName(AppCollect[i].AppName);

                if (bTimeLog)
                {
                    LogAppend(true, TmpFolder, "Set APP(" + i + ") Working folder: " + TmpDir);
                }

                Directory.SetCurrentDirectory(TmpDir);



                // 隱藏視窗
                if (bHideApp)
                {
                    cmd.StartInfo.CreateNoWindow = true;
                }
                //App Start.
                if (bTimeLog)
                {
                    LogAppend(true, TmpFolder, "Executing App(" + i + "): " + AppCollect[i].AppName + " " + AppCollect[i].Param);
                }
                cmd.Start();
                // Waiting here makes the launches strictly sequential and makes ExitCode valid for
                // the log.
                cmd.WaitForExit();

                if (bTimeLog)
                {
                    LogAppend(true, TmpFolder, "Return Code: " + cmd.ExitCode);

                    // A substring test, so any path containing ".bat" anywhere, not just as its
                    // extension, has its text copied into the log.
                    if (AppCollect[i].AppName.Contains(".bat"))
                    {
                        ReadTextToLog(AppCollect[i].AppName, TmpFolder);
                    }
                    if (AppCollect[i].AppName.Contains(".cmd"))
                    {
                        ReadTextToLog(AppCollect[i].AppName, TmpFolder);
                    }
                }
            }

            if (viewlog_flg)
            {
                OpenLog(TmpFolder);
            }

            // Returns 0 whatever exit codes the launched apps gave; only parsing failures return
            // 1.
            return 0;
        }

        static public void ShowUsage()
        {
            Console.WriteLine("Pleaes enter paramters");
            Console.WriteLine("Parameters");
            Console.WriteLine("\t/h   : Detail information Guidence");
            Console.WriteLine("\t/app : name and parameter of application, parameter is behind and enclosed with double quotes");
            Console.WriteLine("\t/log : assing full path log file name behind it");
            Console.WriteLine("\t/viewlog : apply notepad to open log file as finished");
        }

        /// <summary>
        /// Resolves a name the same way as cLaunchApp.ParsingPathName but only reports whether the
        /// file exists, without storing or printing. Example: "tools\a.exe" with current directory
        /// C:\x becomes "\tools\a.exe", then "C:\x\tools\a.exe".
        /// </summary>
        static public bool ParsingFullPathName(string Origin)
        {
            bool bFullPath = System.IO.Path.IsPathFullyQualified(Origin);
            if (!bFullPath && Origin.IndexOf(System.IO.Path.DirectorySeparatorChar) != 0)
            {
                Origin = System.IO.Path.DirectorySeparatorChar + Origin;
            }

            string path = bFullPath ? Origin : System.IO.Directory.GetCurrentDirectory() + Origin;
            if (!System.IO.File.Exists(path))
            {
                return false;
            }
            return true;
        }





        /// <summary>
        /// Opens and closes the file for every entry, so each line is on disk before the next step
        /// even if a later launch fails. An untimed entry writes the message, an embedded newline
        /// and an empty line, which leaves two blank lines after it.
        /// </summary>
        static public void LogAppend(bool bTime, string filename, string logMessage)
        {
            StreamWriter sw = File.AppendText(filename);

            if (bTime)
            {
                sw.WriteLine("{0:MM/dd/yy H:mm:ss}\t: {1}", DateTime.Now, logMessage);
                sw.WriteLine("");
            }
            else
            {
                sw.WriteLine("{0}\n", logMessage);
                sw.WriteLine("");
            }

            sw.Close();

        }
        /// <summary>
        /// Starts Notepad without waiting for it, and does nothing if the log file is missing.
        /// </summary>
        static public void OpenLog(string logfullpathname)
        {
            if (System.IO.File.Exists(logfullpathname))
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = "notepad.exe";
                p.StartInfo.Arguments = logfullpathname;
                p.Start();
            }
        }
        /// <summary>
        /// Appends the script's text between "&lt;&lt;&lt;" marker lines so it can be told apart
        /// from ordinary log entries; the log stays open for the whole copy.
        /// </summary>
        static public void ReadTextToLog(string TextFile, string logfullpathname)
        {
            string line;

            // Copy the file into the log line by line.
            System.IO.StreamReader file = new System.IO.StreamReader(TextFile);
            System.IO.StreamWriter sw = File.AppendText(logfullpathname);

            sw.WriteLine("");
            sw.WriteLine("");
            sw.WriteLine("<<<\t" + TextFile + "\t>>>");

            sw.WriteLine("");
            sw.WriteLine("");

            while ((line = file.ReadLine()) != null)
            {
                sw.WriteLine(line);
            }

            file.Close();

            sw.WriteLine("");
            sw.WriteLine("");
            sw.WriteLine("<<<\t End \t>>>");
            sw.WriteLine("");
            sw.WriteLine("");
            sw.Close();
        }

    }
}
