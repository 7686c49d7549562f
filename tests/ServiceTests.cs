using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using Daldevel.Data;
using Daldevel.Data.Access;
using SendMessages_012.Services;
using Xunit;

// All tests share the trace file in the working directory and Program's static fields.
public class ServiceTests
{
    static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    const string TraceFile = @"d:\ScheduledService.txt";
    static readonly X509Certificate2 GatewayCertificate = new X509Certificate2(Path.Combine(Output, "gateway.pfx"), "");

    /// <summary>
    /// A new directory per test keeps each test's trace file and configuration file apart from the
    /// others.
    /// </summary>
    public ServiceTests()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        Directory.SetCurrentDirectory(dir);
    }

    /// <summary>
    /// Finds a non-public instance method by name; a misspelt name gives a null method and a
    /// NullReferenceException, and a throwing method surfaces as TargetInvocationException.
    /// </summary>
    static object Call(object target, string name, params object[] args)
    {
        return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
    }

    [Fact]
    public void InstallUtilInstallsAndUninstallsTheService()
    {
        Type type = typeof(SMSSchedulerService).Assembly.GetTypes()
            .Single(t => t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true);
        Installer installer = (Installer)Activator.CreateInstance(type);
        Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
        Assert.Equal("SMSSchedulerService", service.ServiceName);
        Assert.Equal("SMS Scheduled Service", service.DisplayName);
        Assert.Equal(ServiceStartMode.Automatic, service.StartType);

        foreach (string option in new[] { "", "/u " })
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + option + "SendMessages.exe")
            { WorkingDirectory = Output, UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string printed = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains(option == "" ? "OnAfterInstall" : "OnAfterUninstall", printed);
            }
        }
    }

    [Fact]
    public void MainReadsTheConfigurationAndTracesIt()
    {
        MethodInfo main = typeof(SMSSchedulerService).Assembly.EntryPoint;
        main.Invoke(null, null);
        Assert.Null(Program.dbUrL);
        Assert.Equal("****" + Environment.NewLine + Environment.NewLine, File.ReadAllText(TraceFile));

        File.WriteAllText(@"C:\ScheduledService.txt", "/data/sms.db\nsecret\n");
        main.Invoke(null, null);
        Assert.Equal("/data/sms.db", Program.dbUrL);
        Assert.Equal("secret", Program.dbPassword);
        Assert.EndsWith("****" + Environment.NewLine + "/data/sms.db" + Environment.NewLine, File.ReadAllText(TraceFile));
    }

    [Fact]
    public void StartEnablesTheTimerAndStopDisablesIt()
    {
        Program.dbUrL = "/data/sms.db";
        SMSSchedulerService service = new SMSSchedulerService();
        System.Timers.Timer timer = (System.Timers.Timer)typeof(SMSSchedulerService)
            .GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
        Call(service, "OnStart", new object[] { new string[0] });
        Assert.True(timer.Enabled);
        Assert.Equal(30000, timer.Interval);
        Assert.Contains("**** <<>> /data/sms.db", File.ReadAllText(TraceFile));
        Call(service, "OnStop");
        Assert.False(timer.Enabled);
        Assert.Contains("Service stopped on", File.ReadAllText(TraceFile));
    }

    /// <summary>
    /// Each row is a SQL value list for the ten listed columns; the database is created as sms.db
    /// in the working directory and becomes the URL the service reads.
    /// </summary>
    static void MakeDatabase(params string[] rows)
    {
        Program.dbUrL = Path.GetFullPath("sms.db");
        using (AccessDB db = new AccessDB(Program.dbUrL, null))
        {
            db.ExecNonQuery(File.ReadAllText(Path.Combine(Output, "ServiceSMS.sql")));
            foreach (string row in rows)
            {
                db.ExecNonQuery("INSERT INTO ServiceSMS (ID, UserID, Pwd, ProviderSite, MobileNo, Message, SMSRotation, RTS_Day, RTS_Month, RTS_Year) VALUES (" + row + ")");
            }
        }
    }

    /// <summary>
    /// Fills the last three columns, for example day 9 of month 4 gives "9, 4, " and then the year.
    /// </summary>
    static string DueOn(DateTime day)
    {
        return day.Day + ", " + day.Month + ", " + day.Year;
    }

    /// <summary>
    /// Throws if no row has the ID; the filled row stays readable after the connection is disposed.
    /// </summary>
    static DataRow Row(int id)
    {
        using (AccessDB db = new AccessDB(Program.dbUrL, null))
        {
            return db.ExecQuery("SELECT * FROM ServiceSMS WHERE ID = " + id, EnDBOperation.Query, "t").Tables[0].Rows[0];
        }
    }

    /// <summary>
    /// The int casts throw on DBNull, so cleared dates are checked by comparing against
    /// DBNull.Value instead.
    /// </summary>
    static void AssertDate(DateTime expected, DataRow row)
    {
        Assert.Equal(new[] { expected.Day, expected.Month, expected.Year },
            new[] { (int)row["RTS_Day"], (int)row["RTS_Month"], (int)row["RTS_Year"] });
    }

    /// <summary>
    /// Port 0 lets the system choose a free port, which is released again and handed to the
    /// gateway.
    /// </summary>
    static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Runs the timer ticks of the given services a second apart, each on its own thread as the timer does,
    // through the stand-in gateway as their proxy, and returns the lines that the gateway printed.
    static string[] Tick(params SMSSchedulerService[] services)
    {
        int port = FreePort();
        ProcessStartInfo start = new ProcessStartInfo("mono", "SmsGateway.exe gateway.pfx " + port)
        { WorkingDirectory = Output, UseShellExecute = false, RedirectStandardOutput = true };
        using (Process gateway = Process.Start(start))
        {
            // The gateway prints one line once it listens, so reading it waits until requests can
            // be accepted.
            gateway.StandardOutput.ReadLine();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate.GetCertHashString() == GatewayCertificate.GetCertHashString();
            // OnElapsedTime takes a sender and event arguments, both passed as null.
            Thread[] ticks = services.Select(service => new Thread(() => Call(service, "OnElapsedTime", null, null))).ToArray();
            foreach (Thread tick in ticks)
            {
                tick.Start();
                Thread.Sleep(1000);
            }
            foreach (Thread tick in ticks) tick.Join();
            // The gateway never exits by itself, so it is killed once every tick has finished, and
            // its output is then read to the end.
            gateway.Kill();
            return gateway.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    [Fact]
    public void TimerTickSendsTodaysMessagesAndMovesThemOnByTheirRotation()
    {
        DateTime now = DateTime.Now;
        MakeDatabase(
            "1, 'ann', 'pw1', 'Way2SMS', '111', 'Hi & bye', 'Once Time', " + DueOn(now),
            "2, 'bob', 'pw2', 'SMSFI', '222', 'two', 'Weekly', " + DueOn(now),
            "3, 'cy', 'pw3', '160By2', '333', 'three', 'Monthly', " + DueOn(now),
            "4, 'di', 'pw4', 'Nobody', '444', 'four', 'Yearly', " + DueOn(now),
            "5, 'ed', 'pw5', 'Way2SMS', '555', 'later', 'Every Day', " + DueOn(now.AddDays(2)));
        SMSSchedulerService service = new SMSSchedulerService();

        // The second tick comes while the first still sends, and must send nothing again.
        Assert.Equal(new[]
        {
            "provider= phone=444 uid=di msg=four",
            "provider=160by2 phone=333 uid=cy msg=three",
            "provider=msmfi phone=222 uid=bob msg=two",
            "provider=way2sms phone=111 uid=ann msg=Hi & bye",
        }, Tick(service, service));
        // A Once Time row has its due date cleared; Weekly, Monthly and Yearly rows move on by
        // seven days, one month and one year.
        DataRow once = Row(1);
        Assert.Equal(new[] { DBNull.Value, DBNull.Value, DBNull.Value }, new[] { once["RTS_Day"], once["RTS_Month"], once["RTS_Year"] });
        AssertDate(now.AddDays(7), Row(2));
        Assert.Equal(now.AddDays(7).ToShortDateString(), Row(2)["RTS_Date"]);
        AssertDate(now.AddMonths(1), Row(3));
        AssertDate(now.AddYears(1), Row(4));
        AssertDate(now.AddDays(2), Row(5));
        Assert.Equal(now.ToLongDateString(), once["SentDateTime"]);
        Assert.EndsWith("Sending Success...." + Environment.NewLine, File.ReadAllText(TraceFile));
    }

    [Fact]
    public void TimerTickTracesAFailedSendWithoutThePasswordAndGoesOn()
    {
        MakeDatabase(
            "1, 'bob', 'pw', 'Way2SMS', '222', 'next', 'Weekly', " + DueOn(DateTime.Now),
            "2, 'ann', 'secret', 'Way2SMS', 'none', 'hi', 'Weekly', " + DueOn(DateTime.Now));
        Assert.Equal(new[] { "provider=way2sms phone=222 uid=bob msg=next" }, Tick(new SMSSchedulerService()));
        string trace = File.ReadAllText(TraceFile);
        // The traced URL shows the password as URL-encoded asterisks, and the real password
        // appears nowhere in the trace.
        Assert.Contains("https://sms-gateway.example/sms/sms.aspx?uid=ann&pwd=%2A%2A%2A%2A&msg=hi&phone=none&provider=way2sms", trace);
        Assert.DoesNotContain("secret", trace);
        Assert.DoesNotContain("Sending Success", trace);
        // A failed send keeps the row due today.
        AssertDate(DateTime.Now, Row(2));

        // Opening a missing file with SQLite creates an empty database, so the query fails and the
        // error is traced rather than thrown.
        Program.dbUrL = Path.GetFullPath("empty.db");
        Tick(new SMSSchedulerService());
        Assert.Contains("no such table: ServiceSMS", File.ReadAllText(TraceFile));
    }
}
