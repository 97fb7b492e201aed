using System;
using System.IO;
using LOGS;

namespace Example
{
    /// <summary>
    /// Usage: Example.exe ApplicationName Message. Writes the message to the application log, the
    /// activity trace and, through the configured connection, the database log.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ClsMaintainLog ObjLog = new ClsMaintainLog();
            ObjLog.WriteApplicationLog(args[0], "Program", "Main", args[1]);
            ObjLog.WriteTraceLog(args[0], "Program\\Main", args[1]);
            ObjLog.WriteDBLog(args[0], new Exception(args[1]));
            Console.WriteLine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[0]));
        }
    }
}
