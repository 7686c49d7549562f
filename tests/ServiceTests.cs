using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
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

    public ServiceTests()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        Directory.SetCurrentDirectory(dir);
    }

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

    static string DueOn(DateTime day)
    {
        return day.Day + ", " + day.Month + ", " + day.Year;
    }

    static DataRow Row(int id)
    {
        using (AccessDB db = new AccessDB(Program.dbUrL, null))
        {
            return db.ExecQuery("SELECT * FROM ServiceSMS WHERE ID = " + id, EnDBOperation.Query, "t").Tables[0].Rows[0];
        }
    }

    static void AssertDate(DateTime expected, DataRow row)
    {
        Assert.Equal(new[] { expected.Day, expected.Month, expected.Year },
            new[] { (int)row["RTS_Day"], (int)row["RTS_Month"], (int)row["RTS_Year"] });
    }

    static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static void Tick(int proxyPort)
    {
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + proxyPort);
        Call(new SMSSchedulerService(), "OnElapsedTime", null, null);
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
        int port = FreePort();
        List<string> received = new List<string>();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://*:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                lock (received) received.Add(context.Request.RawUrl);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();

        Tick(port);
        listener.Abort();

        Assert.Equal(new[]
        {
            "http://sms-gateway.example/sms/sms.aspx?uid=di&pwd=pw4&msg=four&phone=444&provider=",
            "http://sms-gateway.example/sms/sms.aspx?uid=cy&pwd=pw3&msg=three&phone=333&provider=160by2",
            "http://sms-gateway.example/sms/sms.aspx?uid=bob&pwd=pw2&msg=two&phone=222&provider=msmfi",
            "http://sms-gateway.example/sms/sms.aspx?uid=ann&pwd=pw1&msg=Hi%20%26%20bye&phone=111&provider=way2sms",
        }, received);
        AssertDate(now.AddDays(1), Row(1));
        AssertDate(now.AddDays(7), Row(2));
        AssertDate(now.AddMonths(1), Row(3));
        AssertDate(now.AddYears(1), Row(4));
        AssertDate(now.AddDays(2), Row(5));
        Assert.Equal(now.ToLongDateString(), Row(1)["SentDateTime"]);
        Assert.EndsWith("Sending Success...." + Environment.NewLine, File.ReadAllText(TraceFile));
    }

    [Fact]
    public void TimerTickTracesFailuresWithoutThePassword()
    {
        MakeDatabase("1, 'ann', 'secret', 'Way2SMS', '111', 'hi', 'Weekly', " + DueOn(DateTime.Now));
        Tick(FreePort());
        string trace = File.ReadAllText(TraceFile);
        Assert.Contains("http://sms-gateway.example/sms/sms.aspx?uid=ann&pwd=%2A%2A%2A%2A&msg=hi&phone=111&provider=way2sms", trace);
        Assert.DoesNotContain("secret", trace);
        Assert.DoesNotContain("Sending Success", trace);
        AssertDate(DateTime.Now, Row(1));

        Program.dbUrL = Path.GetFullPath("empty.db");
        Tick(FreePort());
        Assert.Contains("no such table: ServiceSMS", File.ReadAllText(TraceFile));
    }
}
