/*
 * Polls a database table every 30 seconds for messages scheduled on today's date, sends each one
 * as an HTTP gateway request, then moves its schedule forward according to its rotation. The timer
 * callback uses a flag to skip ticks that arrive while a batch is still running. Database access
 * uses the connection settings that Program loads into static fields before the service starts.
 * Progress and errors are appended to a trace file.
 */
using System;
using System.Data.SqlClient;

using System.IO;
using System.Data;
using System.Net;
using System.Threading;
using System.Timers;

namespace SendMessages_012.Services
{
    using Daldevel.Data;
    using Daldevel.Data.Access;
    using System.ServiceProcess;

    public class SMSSchedulerService : ServiceBase
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.ServiceName = "SMSSchedulerService";
        }
        #region -- private Fields --

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Elapsed is raised on thread-pool threads, so a tick can fire while an earlier batch is
        /// still sending.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        private System.Random rand = new System.Random();
        /// <summary>
        /// Set while SendDueMessages runs and cleared in finally, so an exception cannot leave
        /// sending permanently disabled.
        /// </summary>
        bool flag = false;
        string url = null;

        DateTime lastRun;
        #endregion

        #region -- Default Constructor --

        public SMSSchedulerService()
        {
            InitializeComponent();
        }

        #endregion

        #region -- Service Events --

        protected override void OnStart(string[] args)
        {
            TraceService("****" + " <<>> " + Program.dbUrL);
            timer.Elapsed += new ElapsedEventHandler(OnElapsedTime);

            // 30000 ms gives one check every 30 seconds; the first check comes 30 seconds after
            // start, not immediately.
            timer.Interval = 30000;
            timer.Enabled = true;
        }

        private void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            // Skips this tick if a batch from an earlier tick has not finished.
            if (flag) return;
            flag = true;
            try { SendDueMessages(); }
            finally { flag = false; }
        }

        private void TraceService(string content)
        {
            FileStream fs = new FileStream(@"d:\ScheduledService.txt", FileMode.OpenOrCreate, FileAccess.Write);
            StreamWriter m_streamWriter = new StreamWriter(fs);
            m_streamWriter.BaseStream.Seek(0, SeekOrigin.End);
            m_streamWriter.WriteLine(content);
            m_streamWriter.Flush();
            m_streamWriter.Close();
        }

        protected override void OnStop()
        {
            // Disabling stops further ticks, but a batch that is already running continues to the
            // end.
            timer.Enabled = false;
            TraceService("Service stopped on" + DateTime.Now);
        }

        private void SendDueMessages()
        {
            TraceService("Sending STart..");
            try
            {
                // Day, month and year are compared separately, so a row matches only when all
                // three equal today's local values. Newer IDs are sent first.
                DataTable dt = GetTable("SELECT * FROM ServiceSMS WHERE RTS_Day = " + DateTime.Now.Day + " AND RTS_Month = " + DateTime.Now.Month + " AND RTS_Year = " + DateTime.Now.Year + " Order by ID DESC");
                if (dt.Rows.Count > 0)
                {
                    // Records whether any send threw. A failure suppresses the success line but
                    // does not stop the remaining rows.
                    bool failed = false;
                    foreach (DataRow dr in dt.Rows)
                    {
                        int id = (int)dr["ID"];
                        string userName = dr["UserID"].ToString();
                        string password = dr["Pwd"].ToString();
                        string senderID = dr["ProviderSite"].ToString();
                        string number = dr["MobileNo"].ToString();
                        string message = dr["Message"].ToString();
                        string rotation = dr["SMSRotation"].ToString();

                        // Credentials, number and message all come from the row, so each row can
                        // use its own gateway account.
                        url = GetSmsUrl(userName, password, senderID, number, message);

                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                        req.Timeout = 30000;
                        HttpWebResponse resp;
                        try
                        {
                            resp = (HttpWebResponse)req.GetResponse();
                        }
                        catch (Exception ex)
                        {
                            // The logged URL is rebuilt with the password masked. The row's
                            // schedule is left unchanged, so it matches again on the next tick of
                            // the same day.
                            TraceService(ex.Message + Environment.NewLine + GetSmsUrl(userName, "****", senderID, number, message) + Environment.NewLine);
                            failed = true;
                            continue;
                        }
                        resp.Close();
                        // Pauses five seconds after each successful send, so n rows take at least
                        // 5n seconds; ticks during that time are skipped through the flag.
                        System.Threading.Thread.Sleep(5000);

                        // A rotation value not listed here leaves the date fields unchanged, so
                        // the row keeps matching for the rest of the day.
                        switch (rotation)
                        {
                            // Clearing day, month and year stops the row from ever matching the
                            // daily query again.
                            case "Once Time":
                                using (AccessDB db4 = new AccessDB(Program.dbUrL, Program.dbPassword))
                                { db4.ExecNonQuery("UPDATE ServiceSMS SET RTS_Day = NULL, RTS_Month = NULL, RTS_Year = NULL,SentDateTime ='" + DateTime.Now.ToLongDateString() + "'  WHERE ID = " + id + " "); }
                                break;

                            // The next date is computed from the current time, not from the stored
                            // date. For example, a message sent on the 31st becomes due on the 1st
                            // of the next month.
                            case "Every Day":
                                using (AccessDB db3 = new AccessDB(Program.dbUrL, Program.dbPassword))
                                { db3.ExecNonQuery("UPDATE ServiceSMS SET RTS_Date = '" + DateTime.Now.AddDays(1).ToShortDateString() + "', RTS_Day = " + DateTime.Now.AddDays(1).Day + ", RTS_Month=" + DateTime.Now.AddDays(1).Month + ", RTS_Year=" + DateTime.Now.AddDays(1).Year + ",SentDateTime ='" + DateTime.Now.ToLongDateString() + "'   WHERE ID = " + id + " "); }
                                break;

                            case "Weekly":
                                using (AccessDB db2 = new AccessDB(Program.dbUrL, Program.dbPassword))
                                { db2.ExecNonQuery("UPDATE ServiceSMS SET RTS_Date = '" + DateTime.Now.AddDays(7).ToShortDateString() + "', RTS_Day = " + DateTime.Now.AddDays(7).Day + ", RTS_Month=" + DateTime.Now.AddDays(7).Month + ", RTS_Year=" + DateTime.Now.AddDays(7).Year + ",SentDateTime ='" + DateTime.Now.ToLongDateString() + "'  WHERE ID = " + id + " "); }
                                break;

                            // AddMonths clamps to the length of the target month, so a message
                            // sent on 31 January next falls on the last day of February.
                            case "Monthly":
                                using (AccessDB db1 = new AccessDB(Program.dbUrL, Program.dbPassword))
                                { db1.ExecNonQuery("UPDATE ServiceSMS SET RTS_Date = '" + DateTime.Now.AddMonths(1).ToShortDateString() + "', RTS_Day = " + DateTime.Now.AddMonths(1).Day + ", RTS_Month=" + DateTime.Now.AddMonths(1).Month + ", RTS_Year=" + DateTime.Now.AddMonths(1).Year + ",SentDateTime ='" + DateTime.Now.ToLongDateString() + "'  WHERE ID = " + id + " "); }
                                break;

                            // AddYears moves 29 February to 28 February of the following year.
                            case "Yearly":
                                using (AccessDB db = new AccessDB(Program.dbUrL, Program.dbPassword))
                                { db.ExecNonQuery("UPDATE ServiceSMS SET RTS_Date = '" + DateTime.Now.AddYears(1).ToShortDateString() + "', RTS_Day = " + DateTime.Now.AddYears(1).Day + ", RTS_Month=" + DateTime.Now.AddYears(1).Month + ", RTS_Year=" + DateTime.Now.AddYears(1).Year + ",SentDateTime ='" + DateTime.Now.ToLongDateString() + "'  WHERE ID = " + id + " "); }
                                break;
                        }
                    }
                    if (!failed) TraceService("Sending Success....");
                }
            }
            catch (Exception ex)
            {
                // An error in the query or an update ends the whole batch; the remaining rows wait
                // for the next tick.
                TraceService(ex.Message);
            }
        }

        /// <summary>
        /// The connection is disposed on return, but the returned DataTable stays usable because it
        /// holds its own copy of the rows.
        /// </summary>
        private DataTable GetTable(string query)
        {
            using (AccessDB AccDB = new AccessDB(Program.dbUrL, Program.dbPassword))
            {
                return AccDB.ExecQuery(query, EnDBOperation.Query, "table").Tables[0];
            }
        }

        /// <summary>
        /// Maps the provider name to its gateway code, and any other name leaves the provider
        /// parameter empty. Each value is percent-escaped so spaces and ampersands cannot break the
        /// query string. For example, "Hi &amp; bye" becomes "Hi%20%26%20bye".
        /// </summary>
        private string GetSmsUrl(string userName, string password, string senderID, string number, string message)
        {
            string strSenderID = String.Empty;
            switch (senderID)
            {
                case "Way2SMS":
                    strSenderID = "way2sms";
                    break;
                case "Site2SMS":
                    strSenderID = "site2sms";
                    break;

                case "FullOnSMS":
                    strSenderID = "fullonsms";
                    break;
                case "IndianRocks":
                    strSenderID = "indianrocks";
                    break;
                case "SMSFI":
                    strSenderID = "msmfi";
                    break;
                case "160By2":
                    strSenderID = "160by2";
                    break;
                case "smsabc":
                    strSenderID = "smsabc";
                    break;
            }

            string urlLink = "https://sms-gateway.example/sms/sms.aspx?uid={0}&pwd={1}&msg={2}&phone={3}&provider={4}";

            urlLink = String.Format(urlLink,
                Uri.EscapeDataString(userName),
                Uri.EscapeDataString(password),
                Uri.EscapeDataString(message),
                Uri.EscapeDataString(number),
                Uri.EscapeDataString(strSenderID));

            return urlLink;
        }

        #endregion
    }
}
