using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorlaZa.FarazSmsPackage;
using LorlaZa.MODEL.DA;
using Xunit;

namespace LorlaZa.Tests
{
    public class SendingTests
    {
        internal static void Queue(string number, string message, bool group) =>
            StandIns.Sql($"INSERT INTO dbo.SMSCenter (Number, Message, GroupSending, SendSMS) VALUES ('{number}', '{message}', {(group ? 1 : 0)}, 0)");

        internal static object ReturnCode(string number) => StandIns.Sql($"SELECT ReturnCode FROM dbo.SMSCenter WHERE Number = '{number}'");

        internal static void WaitUntilSent(int rows)
        {
            for (int i = 0; i < 150 && Convert.ToInt64(StandIns.Sql("SELECT count(*) FROM dbo.SMSCenter WHERE SendSMS = 1")) < rows; i++)
                Thread.Sleep(200);
        }

        internal static void UseArmanKavosh(string serial)
        {
            StandIns.Sql("DELETE FROM dbo.SMSCenter");
            StandIns.Setting("SmsProviderName", "ARMANKAVOSH");
            StandIns.Setting("SMSWebsiteURL", "127.0.0.1");
            StandIns.Setting("ShomarehFerestandeh", "3000505");
            StandIns.Setting("RamzSite", StandIns.Encrypt(StandIns.Password, "RAMZ_SITE_KEY_PLACEHOLDER"));
            StandIns.Setting("WelvevikSerial", StandIns.Encrypt(serial, "SERIAL_KEY_PLACEHOLDER"));
        }

        [Fact]
        public void SendsGroupRowsInBatchesThenSingleRowsThroughArmanKavosh()
        {
            UseArmanKavosh(StandIns.Serial);
            Queue("09120000001", "جلسه فردا", true);
            Queue("09120000002", "جلسه فردا", true);
            Queue("09120000003", "سلام", false);
            Queue("09120000011", "تخفیف", true);
            var sms = new SMSDA();

            sms.mySendSMSWith_ARMANKAVOSH();
            Assert.Equal(" پیامک ارسال شد  StatusCode=0", ReturnCode("09120000002"));
            Assert.Equal(" پیامک ارسال شد  StatusCode=0", ReturnCode("09120000011"));
            Assert.Equal(DBNull.Value, ReturnCode("09120000003"));
            Assert.Contains("\"Receivers\":[\"989120000001\",\"989120000002\"]", StandIns.Outbox());
            Assert.Contains("\"Receivers\":[\"989120000011\"],\"Text\":\"تخفیف", StandIns.Outbox());

            sms.mySendSMSWith_ARMANKAVOSH();
            Assert.Equal("به شماره 989120000003 پیامک ارسال شد  StatusCode=0", ReturnCode("09120000003"));
            Assert.Equal(4L, StandIns.Sql("SELECT count(*) FROM dbo.SMSCenter WHERE SendSMS = 1 AND SendTime LIKE '__:__:__'"));
            Assert.Equal(DateTime.Today, StandIns.Sql("SELECT SendDate FROM dbo.SMSCenter WHERE Number = '09120000001'"));
        }

        [Fact]
        public void KeepsTheGroupQueueMovingWhenTheGatewayOrTheDatabaseFails()
        {
            UseArmanKavosh(StandIns.Serial);
            StandIns.Setting("SMSWebsiteURL", "127.0.0.2"); // no gateway answers there
            Queue("09120000012", "سلام", true);
            new SMSDA().mySendSMSWith_ARMANKAVOSH();
            Assert.StartsWith(" پیامک ارسال نشد  ERROR : ", (string)ReturnCode("09120000012"));

            UseArmanKavosh(StandIns.Serial);
            Queue("09120000013", "سلام", true);
            StandIns.RefusingUpdates("SMSCenter", () =>
            {
                var run = Task.Run(() => new SMSDA().mySendSMSWith_ARMANKAVOSH());
                Assert.IsType<System.Data.SqlClient.SqlException>(Assert.Throws<AggregateException>(() => run.Wait(20000)).InnerException);
            });
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(StandIns.Outbox(), "989120000013"));
        }

        [Fact]
        public void LeavesTheRefusalInTheRowWhenTheAccountIsWrong()
        {
            UseArmanKavosh("someone-else");
            Queue("09120000004", "سلام", false);
            new SMSDA().mySendSMSWith_ARMANKAVOSH();
            Assert.Equal("پیامک ارسال نشد . حساب نامعتبر است", ReturnCode("09120000004"));
        }

        [Fact]
        public void SendsEachWaitingRowThroughIpPanel()
        {
            StandIns.Sql("DELETE FROM dbo.SMSCenter");
            StandIns.Setting("IpPanelURL", "http://127.0.0.1:8080/v1/api");
            StandIns.Setting("IpPanelAPIKey", StandIns.ApiKey);
            StandIns.Setting("ShomarehFerestandeh", "3000505");
            Queue("09120000005", "سلام", false);
            Queue("0912", "سلام", false);
            new SMSDA().SendSMSWithFarazSmsAPI();
            WaitUntilSent(2);
            Assert.StartsWith("به شماره 09120000005 پیامک ارسال شد  StatusCode=0", (string)ReturnCode("09120000005"));
            Assert.StartsWith("به شماره 0912 پیامک ارسال نشد  StatusCode=11", (string)ReturnCode("0912"));
        }

        [Fact]
        public void ArmanKavoshAccountCallsReadTheGatewaysAnswers()
        {
            var sms = new SMSDA();
            var credit = sms.GetCredit("127.0.0.1", StandIns.Serial, StandIns.Password);
            Assert.NotEqual(Guid.Empty, sms.JsonSendSms("127.0.0.1", StandIns.Serial, StandIns.Password, Guid.NewGuid(), "989120000006", "سلام", false, "3000505"));
            Assert.NotEqual(Guid.Empty, sms.SendVASMessage("127.0.0.1", StandIns.Serial, StandIns.Password, Guid.NewGuid(), "service-1", "989120000007", "", "سلام"));
            Assert.Equal(credit - 2, sms.GetCredit("127.0.0.1", StandIns.Serial, StandIns.Password));
            Assert.Contains("StatusCode:5", Assert.Throws<Exception>(() => sms.JsonSendSms("127.0.0.1", StandIns.Serial, StandIns.Password, Guid.NewGuid(), "", "سلام", false, "3000505")).Message);
            Assert.Contains("StatusCode:3", Assert.Throws<Exception>(() => sms.GetCredit("127.0.0.1", StandIns.Serial, "wrong")).Message);
        }

        [Fact]
        public async Task IpPanelAccountCallsReadTheGatewaysAnswers()
        {
            var service = new SmsService("http://127.0.0.1:8080/v1/api", "3000505", StandIns.ApiKey);
            var credit = (await service.GetCreditAsync()).Data.Credit;
            var pattern = new SendSmsWithPatternModel { PatternCode = "welcome", Recipients = new[] { "09120000008" } };
            pattern.PatternData["name"] = "Ali";
            Assert.True((await service.SendWithPatternAsync(pattern)).Meta.Status);
            Assert.Equal("0", new SMSDA().SendSmsByFARAZSMS(StandIns.Uname, StandIns.Pass, "09120000009", "salam", "3000505")[0]);
            Assert.Equal(credit - 2, (await service.GetCreditAsync()).Data.Credit);
            Assert.False((await new SmsService("http://127.0.0.1:8080/v1/api", "3000505", "wrong").GetCreditAsync()).Meta.Status);
            Assert.Contains(@"welcome {\""name\"":\""Ali\""}", StandIns.Outbox());
        }
    }
}
