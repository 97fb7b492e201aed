/*
 * Tests the file logs written under BaseDirectory\ApplicationName: blocks appended to the day's
 * file, the activity trace series, no lost blocks when several threads write at once, rollover to
 * the next file number once a file passes the size limit, and an event log entry when the folder
 * cannot be created. Each test empties its own folder first so that files from earlier runs do not
 * change the results. In the parallel test all threads share one ClsMaintainLog instance.
 */
using System;
using System.IO;
using System.Threading;
using LOGS;
using Xunit;

public class ClsMaintainLogTests
{
    static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Same pattern as the day prefix of the log file names: day, month and four-digit year,
    /// separated by dashes.
    /// </summary>
    static readonly string Today = DateTime.Now.ToString("dd-MM-yyyy");
    readonly ClsMaintainLog ObjLog = new ClsMaintainLog();

    /// <summary>The application's log folder, emptied; the library writes it as BaseDirectory\App.</summary>
    static string EmptyFolder(string ApplicationName)
    {
        string Folder = Path.Combine(Base, ApplicationName);
        // A recursive delete removes log files left by earlier runs.
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
        return Folder;
    }

    [Fact]
    public void ApplicationLogAppendsEachBlockToTheDaysFile()
    {
        string Folder = EmptyFolder("AppLogTest");
        ObjLog.WriteApplicationLog("AppLogTest", "ClsOrder", "Save", "first failure");
        // An empty description is expected to appear as " No Error Message " under the
        // ErrorFilePath label.
        ObjLog.WriteApplicationLog("AppLogTest", "ClsOrder", "Load", "");

        string Text = File.ReadAllText(Path.Combine(Folder, Today + "CCHLog1.txt"));
        Assert.Contains(" Class Name         :ClsOrder\r\n Method             :Save\r\n Error Description  :first failure\r\n", Text);
        Assert.Contains(" Method             :Load\r\n ErrorFilePath            : No Error Message \r\n", Text);
    }

    [Fact]
    public void TraceLogWritesTheActivityTraceSeries()
    {
        string Folder = EmptyFolder("TraceLogTest");
        ObjLog.WriteTraceLog("TraceLogTest", "ClsOrder\\Save", "order saved");

        Assert.Contains(" Class Name\\Method         :ClsOrder\\Save\r\n Error Description  :order saved\r\n",
            File.ReadAllText(Path.Combine(Folder, Today + "ActivityTrace1.txt")));
    }

    [Fact]
    public void ParallelWritersKeepEveryBlock()
    {
        string Folder = EmptyFolder("ParallelTest");
        Thread[] Writers = new Thread[4];
        // 4 threads each write 50 entries, so every series should end up with 200 blocks.
        for (int T = 0; T < Writers.Length; T++)
        {
            Writers[T] = new Thread(() =>
            {
                for (int Index = 0; Index < 50; Index++)
                {
                    ObjLog.WriteApplicationLog("ParallelTest", "ClsOrder", "Save", "entry " + Index);
                    ObjLog.WriteTraceLog("ParallelTest", "ClsOrder\\Save", "entry " + Index);
                }
            });
            Writers[T].Start();
        }
        foreach (Thread Writer in Writers)
            Writer.Join();

        foreach (string Series in new[] { "CCHLog1.txt", "ActivityTrace1.txt" })
            Assert.Equal(200, File.ReadAllText(Path.Combine(Folder, Today + Series)).Split(new[] { "Error Description  :entry " }, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void AFileOverTheCapRollsOverToTheNextNumber()
    {
        string Series = Path.Combine(EmptyFolder("RolloverTest"), Today + "CCHLog");
        Directory.CreateDirectory(Path.GetDirectoryName(Series));
        // 1,050,000 zero bytes push file 1 over the size limit.
        File.WriteAllBytes(Series + "1.txt", new byte[1050000]);

        // CheckLastFileGenerated takes the series path without its number, plus a starting number,
        // and returns the first file that is still under the limit.
        Assert.Equal(Series + "2.txt", ObjLog.CheckLastFileGenerated(Series, 1));
        ObjLog.WriteApplicationLog("RolloverTest", "ClsOrder", "Save", "after rollover");
        Assert.Contains("after rollover", File.ReadAllText(Series + "2.txt"));
        // After the write, file 2 is still under the limit, so it is still returned.
        Assert.Equal(Series + "2.txt", ObjLog.CheckLastFileGenerated(Series, 1));
    }

    [Fact]
    public void AFailedWriteGoesToTheApplicationEventLog()
    {
        string EventLogFolder = EmptyFolder("EventLog");
        // With Mono's local event log type, entries are stored as files under this folder, so the
        // test can read them.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
        // A plain file stands where the application's folder must be created.
        File.WriteAllText(EmptyFolder("BlockedApp"), "not a folder");

        ObjLog.WriteApplicationLog("BlockedApp", "ClsOrder", "Save", "lost");

        // The entry is expected to name the method whose write failed.
        Assert.Contains(Directory.GetFiles(Path.Combine(EventLogFolder, "Application"), "*", SearchOption.AllDirectories),
            Entry => File.ReadAllText(Entry).Contains("LOGS.ClsMaintainLog.WriteApplicationLog"));
    }
}
