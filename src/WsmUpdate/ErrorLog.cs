/*
 * Writes each message to the console and appends it to Logs\UpdateLog.txt beside the executable,
 * prefixed with the local time as dd/MM/yyyy HH:mm:ss. The folder and file are created on first
 * use. The file is opened and closed on every call, so each entry is written out before Log
 * returns.
 */
using System;
using System.IO;

namespace WsmUpdate
{
    public static class ErrorLog
    {
        public static void Log(string error)
        {
            Console.WriteLine(error);

            string baseDirectory = AppContext.BaseDirectory;
            string logsPath = Path.Combine(baseDirectory, "Logs");
            string filePath = Path.Combine(logsPath, "UpdateLog.txt");

            if (!Directory.Exists(logsPath))
            {
                Directory.CreateDirectory(logsPath);
            }

            if (!File.Exists(filePath))
            {
                using (StreamWriter log = File.CreateText(filePath))
                {
                    log.WriteLine($"{DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")} - {error}");
                }
            }
            else
            {
                using (StreamWriter log = File.AppendText(filePath))
                {
                    log.WriteLine($"{DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")} - {error}");
                }
            }
        }
    }
}
