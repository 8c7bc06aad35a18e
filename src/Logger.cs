/*
 * Appends timestamped log lines to hourly files in a Logs folder under the current directory and
 * echoes each line to the console. A single shared instance is created on first use, and its
 * constructor creates the folder and marks it hidden when it is new. Each WriteLog call opens,
 * appends to and closes its files. When the device number is positive, the line goes to a
 * per-device file as well as to the common hourly file.
 */
using System;
using System.IO;

namespace BkLogger
{
    public sealed class Logger
    {
        private static readonly Logger _instance = new Logger();
        public static Logger Instance { get { return _instance; } }
        int LogLevel = 15;

        private Logger()
        {
            Create();
        }

        private bool Create()
        {
            string strLoc = Environment.CurrentDirectory + @"\Logs";
            DirectoryInfo dirInfo;
            dirInfo = new DirectoryInfo(strLoc);
            if (!dirInfo.Exists)
            {
                dirInfo.Create();
                if ((dirInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    dirInfo.Attributes |= FileAttributes.Hidden;
                dirInfo = new DirectoryInfo(strLoc);
            }
            return true;
        }

        public void SetLogLevel(int level)
        {
            this.LogLevel = level;
        }

        public void WriteLog(int deviceNo, string log)
        {
            string root = Environment.CurrentDirectory + @"\Logs";
            // Both names change every hour; for device 3 the per-device file adds _3 after the
            // hour, as in yyyyMMdd-HH_3.log.
            string allPathFile = root + "\\" + DateTime.Now.ToString("yyyyMMdd-HH") + ".log";
            string path = root + "\\" + DateTime.Now.ToString("yyyyMMdd-HH_") + deviceNo.ToString() + ".log";
            try
            {
                if (deviceNo > 0)
                {
                    using (StreamWriter sw = new StreamWriter(path, true))
                    {
                        string log1 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + log;
                        sw.WriteLine(log1);
                        Console.WriteLine(log1);
                    }
                }
            }
            catch (Exception err)
            {
                // If the per-device write throws, the method returns without writing the line to
                // the common file.
                return;
            }
            try
            {
                using (StreamWriter sw2 = new StreamWriter(allPathFile, true))
                {
                    string log2 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + log;
                    sw2.WriteLine(log2);
                    Console.WriteLine(log2);
                }
            }
            catch (Exception e)
            {
            }
        }


    }
}
