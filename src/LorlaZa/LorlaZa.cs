/*
 * Runs as a Windows service that sends SMS on a repeating timer. OnStart hands setup to a
 * background thread running DoWork. DoWork builds a timer whose interval in minutes comes from the
 * "SMSTimerByMinute" app setting. Each tick calls one of two SMSDA sending methods, chosen by the
 * provider name read from software settings in the constructor. Pause and continue stop and
 * restart that same timer, and stop halts and drops it. Status and error messages go through
 * WriteEventToMyLog, which first makes sure MySource is registered under EventLogName.
 */
using LorlaZa.MODEL.DA;
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Timers;


namespace LorlaZa
{
    public class LorlaZa : ServiceBase
    {
        /// <summary>
        /// Source name used for every write to the custom log.
        /// </summary>
        public static string MySource = "SMSWelvevikLog";

        private System.Timers.Timer SendSMS_Timer;
        /// <summary>
        /// Holds only a default; DoWork overwrites it with the configured value before building the
        /// timer.
        /// </summary>
        private string SendSMS_TimerByMinute = "1";
        private string SmsProviderName = "";
        private SMSDA m_SMSDA;
        private SoftwareSettingDA m_SoftwareSettingDA;
        private Thread _thread;
        private System.ComponentModel.IContainer components = null;

        protected const string EventLogName = "SMS Welvevik Service";

        public LorlaZa()
        {
            InitializeComponent();
            this.m_SMSDA = new SMSDA();
            this.m_SoftwareSettingDA = new SoftwareSettingDA();
            // The provider name is read once here, so a changed setting takes effect only when the
            // service is constructed again.
            this.SmsProviderName = this.m_SoftwareSettingDA.GetStringByName("SmsProviderName");
        }

        private static bool CheckSourceExists(string source)
        {
            // A source already registered under a different log is deleted, so that the next block
            // re-creates it under EventLogName.
            if (EventLog.SourceExists(source))
            {
                EventLog eventLog = new EventLog { Source = source };
                if (eventLog.Log != EventLogName)
                    EventLog.DeleteEventSource(source);
            }

            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, EventLogName);
                EventLog.WriteEntry(source, $"Event Log Created '{EventLogName}'/'{source}'", EventLogEntryType.Information);
            }

            // Result reflects the state after both steps; WriteEventToMyLog skips the write when
            // this is false.
            return EventLog.SourceExists(source);
        }

        public static void WriteEventToMyLog(string source, string text, EventLogEntryType type)
        {
            if (CheckSourceExists(source))
                EventLog.WriteEntry(source, text, type);
        }

        private void SendSMS_Elapsed(object sender, EventArgs e)
        {
            // The comparison ignores case through ToUpper. Any other value, including an empty
            // name, falls through to the Faraz method.
            if (this.SmsProviderName.ToUpper() == "ARMANKAVOSH")
            {
                this.m_SMSDA.mySendSMSWith_ARMANKAVOSH();
            }
            else
            {
                this.m_SMSDA.SendSMSWithFarazSmsAPI();
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Running DoWork on its own thread lets OnStart return at once. Any exception
                // during timer setup is therefore caught and logged inside DoWork, not by the
                // catch below.
                _thread = new Thread(DoWork);
                _thread.Start();
                // This uses ServiceBase's own EventLog property, which writes to the service's
                // default log, not to the MySource log.
                EventLog.WriteEntry("Successful start.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(ex.Message, EventLogEntryType.Error);
                WriteEventToMyLog(MySource, "WelvevikSMSService has Stopped!" + ex.Message, EventLogEntryType.Error);
            }
        }

        private void DoWork()
        {
            try
            {
                SendSMS_TimerByMinute = ConfigurationManager.AppSettings["SMSTimerByMinute"];
                SendSMS_Timer = new System.Timers.Timer();
                // The configured minutes are converted to milliseconds: a setting of "5" gives 5 ×
                // 60000 = 300000 ms. A missing or non-numeric setting throws here, so the catch
                // logs it and no tick handler is attached.
                SendSMS_Timer.Interval = Convert.ToDouble(SendSMS_TimerByMinute.Trim()) * 60000;
                // AutoReset makes the timer fire every interval rather than once.
                SendSMS_Timer.AutoReset = true;
                SendSMS_Timer.Enabled = true;
                SendSMS_Timer.Start();
                SendSMS_Timer.Elapsed += SendSMS_Elapsed;
                WriteEventToMyLog(MySource, $"SendSMS has Started! Refresh any {SendSMS_TimerByMinute} minute",
                   EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(ex.Message, EventLogEntryType.Error);
                WriteEventToMyLog(MySource, "WelvevikSMSService has Stopped!" + ex.Message, EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            WriteEventToMyLog(MySource, "WelvevikSMSService has Stopped!",
           EventLogEntryType.Information);
            SendSMS_Timer.Stop();
            SendSMS_Timer = null;
        }
        protected override void OnPause()
        {
            base.OnPause();
            WriteEventToMyLog(MySource, "WelvevikSMSService has Paused!", System.Diagnostics.EventLogEntryType.Information);
            // Only the timer is stopped; its interval and Elapsed handler stay in place, so
            // OnContinue's Start resumes the same schedule.
            SendSMS_Timer.Stop();
        }
        protected override void OnContinue()
        {
            base.OnContinue();
            WriteEventToMyLog(MySource, "WelvevikSMSService has Continued!", System.Diagnostics.EventLogEntryType.Information);
            SendSMS_Timer.Start();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
            this.CanPauseAndContinue = true;
        }

        #endregion
    }
}
