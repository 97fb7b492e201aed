/*
 * Tests database logging against the local ClsSqlServer: each WriteDBLog call should add one row,
 * and wrong settings, an unreachable server or an unreadable encrypted connection file should add
 * no rows and throw nothing. Settings that differ from App.config are tried in a new AppDomain
 * that reads a generated config file. The encrypted case first writes EncryptedConnection.enc with
 * openssl.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LOGS;
using SqlServer;
using Xunit;

public class ClsLogInDBTests
{
    // App.config points ConnectionString at this port.
    static readonly ClsSqlServer Server = new ClsSqlServer(14331);
    static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    const string StandIn = "Server=127.0.0.1,14331; Database=LOGS; User Id=logs; Password=logs";

    public ClsLogInDBTests()
    {
        // Server is static and shared by every test in the class, so rows left by an earlier test
        // would otherwise reach the Rows assertions.
        Server.Rows.Clear();
    }

    // Apart from this class, whose static constructor starts the stand-in, so a new AppDomain does not.
    static class InDomain
    {
        public static void Log()
        {
            new ClsMaintainLog().WriteDBLog("DomainApp", new Exception("logged with these settings"));
        }
    }

    /// <summary>
    /// Runs InDomain.Log where appSettings hold these values (null leaves a key out): the library
    /// reads ConfigurationManager, which is fixed for an AppDomain, so each set gets a domain.
    /// </summary>
    static void LogWithSettings(string EncryptConnection, string ConnectionString)
    {
        string ConfigFile = Path.Combine(Base, "Settings.config");
        File.WriteAllText(ConfigFile, "<configuration><appSettings>"
            + (EncryptConnection == null ? "" : "<add key=\"EncryptConnection\" value=\"" + EncryptConnection + "\" />")
            + (ConnectionString == null ? "" : "<add key=\"ConnectionString\" value=\"" + ConnectionString + "\" />")
            + "</appSettings></configuration>");
        // ConfigurationFile makes the new domain read the written file as its config, and
        // ApplicationBase keeps assembly loading in the test folder.
        AppDomain Domain = AppDomain.CreateDomain("Settings", null, new AppDomainSetup { ApplicationBase = Base, ConfigurationFile = ConfigFile });
        // DoCallBack takes a static method with no arguments, which is why the logging call sits
        // in InDomain; it runs inside Domain and sees that domain's appSettings.
        Domain.DoCallBack(InDomain.Log);
        // Unloading the domain lets the next call start with a different set of settings.
        AppDomain.Unload(Domain);
    }

    /// <summary>Makes BaseDirectory\EncryptedConnection.enc with openssl, pointing at the stand-in.</summary>
    static void EncryptConnection(string Passphrase)
    {
        // The -pbkdf2 and -salt options give the "Salted__" header and the key derivation that
        // XMLEncryptor.ReadEncryptedXML reverses, with the passphrase as the key source; the
        // plaintext comes from standard input.
        ProcessStartInfo Start = new ProcessStartInfo("openssl", "enc -aes-256-cbc -pbkdf2 -salt -pass \"pass:" + Passphrase
            + "\" -out \"" + Path.Combine(Base, "EncryptedConnection.enc") + "\"") { UseShellExecute = false, RedirectStandardInput = true };
        using (Process Openssl = Process.Start(Start))
        {
            Openssl.StandardInput.Write("<Connection><Row><Server>127.0.0.1,14331</Server><Database>LOGS</Database><UserId>logs</UserId>"
                + "<Password>logs</Password><IsAsync>true</IsAsync><MaxPoolSize>10</MaxPoolSize></Row></Connection>");
            // Closing standard input ends openssl's input; without it WaitForExit would wait
            // forever.
            Openssl.StandardInput.Close();
            Openssl.WaitForExit();
            Assert.Equal(0, Openssl.ExitCode);
        }
    }

    [Fact]
    public void WriteDBLogStoresOneRowPerError()
    {
        Exception First = new InvalidOperationException("order not found");
        Exception Second = new TimeoutException("payment gateway timed out");
        ClsMaintainLog ObjLog = new ClsMaintainLog();
        ObjLog.WriteDBLog("OrderApp", First);
        ObjLog.WriteDBLog("PaymentApp", Second);

        // Each row is expected to hold the application name, the message and the full exception
        // text, in the order of the calls.
        Assert.Equal(new[] { new[] { "OrderApp", First.Message, First.ToString() }, new[] { "PaymentApp", Second.Message, Second.ToString() } }, Server.Rows);
    }

    [Fact]
    public void LogInDBStoresADescriptionOver8000CharactersWhole()
    {
        // 1000 nine-digit numbers, each followed by a space, give 10000 characters, which is more
        // than 8000.
        string Description = string.Concat(Enumerable.Range(0, 1000).Select(i => i.ToString("D9") + " "));
        new ClsLogInDB().LogInDB("LongApp", "long", Description);

        Assert.Equal(Description, Server.Rows.Single()[2]);
    }

    [Fact]
    public void NoServerOrNoEncryptConnectionSettingStoresNothingAndDoesNotThrow()
    {
        // No server listens on port 14339, and Connect Timeout=1 keeps the failed connect short.
        LogWithSettings("false", StandIn.Replace("14331", "14339") + "; Connect Timeout=1");
        // Here the StandIn string is present but EncryptConnection is left out, and still nothing
        // may be stored.
        LogWithSettings(null, StandIn);

        Assert.Empty(Server.Rows);
    }

    [Fact]
    public void EncryptedConnectionFileGivesTheConnection()
    {
        EncryptConnection("<ENCRYPTION_KEY_NAME><ENCRYPTION_KEY_PASSWORD>");
        LogWithSettings("true", null);

        // Only the application name and the message are compared.
        Assert.Equal(new[] { "DomainApp", "logged with these settings" }, Server.Rows.Single().Take(2));
    }

    [Fact]
    public void MissingOrWronglyEncryptedFileStoresNothingAndDoesNotThrow()
    {
        // The first run has no file at all; the second has a file encrypted under a different
        // passphrase, so it cannot be decrypted.
        File.Delete(Path.Combine(Base, "EncryptedConnection.enc"));
        LogWithSettings("true", StandIn);
        EncryptConnection("another passphrase");
        LogWithSettings("true", StandIn);

        Assert.Empty(Server.Rows);
    }
}
