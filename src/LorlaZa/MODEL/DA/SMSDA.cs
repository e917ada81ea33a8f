/*
 * Reads pending text messages from the SMSCenter table, sends them through one of several HTTP SMS
 * endpoints, and writes the send date, time, a result text and the sent flag back to each row. The
 * two public drivers, mySendSMSWith_ARMANKAVOSH and SendSMSWithFarazSmsAPI, look first for unsent
 * rows marked for group sending and read single rows only when none are pending. In
 * mySendSMSWith_ARMANKAVOSH, group rows go out in batches: one shared text goes to many
 * comma-joined receivers. Single rows, and every row in SendSMSWithFarazSmsAPI, go out as one
 * request per row. Both drivers create m_CommonDA, which the private send helpers depend on, so
 * those helpers must run after a driver has assigned it. The remaining public methods call other
 * endpoints with Basic authentication and XML or JSON bodies, and decode replies into the nested
 * ResponseMessage type.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using LorlaZa.MODEL.DATA;
using LorlaZa.FarazSmsPackage;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Bson;
using RestSharp;
using System.Collections.Generic;
namespace LorlaZa.MODEL.DA
{

    /// <summary>
    /// Holds no per-call state apart from the connection string, the two helper objects and the
    /// last error texts, so one instance can run a driver repeatedly.
    /// </summary>
    public class SMSDA
    {
        #region   Attributs
        /// <summary>
        /// Read once in the constructor; every query and update opens and disposes its own
        /// connection from this string.
        /// </summary>
        string _ConSTR; //"MyConstring"
        /// <summary>
        /// Assigned by mySendSMSWith_ARMANKAVOSH and replaced on every call of
        /// sendFarazSMSWithAPIAsync, not by the constructor.
        /// </summary>
        SoftwareSettingDA m_SoftwareSettingDA;
        /// <summary>
        /// Assigned only by the two public drivers; SendGrouping_ARMANKAVOSH uses it directly and
        /// fails with a null reference if called before a driver sets it.
        /// </summary>
        CommonDA m_CommonDA;
        /// <summary>
        /// Last exception message from an update. The single-row update stores it and carries on,
        /// while the group update stores it and then rethrows.
        /// </summary>
        string myerror = "";
        /// <summary>
        /// Last exception message from a select; the finder methods store it here and return
        /// whatever rows they had already read.
        /// </summary>
        string myerror2 = "";

        #endregion


        #region   Constructor
        public SMSDA()
        {
            // Indexing a connection string name that is absent from the config returns null, so a
            // missing entry throws here at construction rather than at the first query.
            _ConSTR = ConfigurationManager.ConnectionStrings["MyConstring"].ConnectionString;

        }
   
        #endregion



        #region   Methods

        /// <summary>
        /// Returns every unsent row of one kind, either group rows or single rows, mapped to
        /// SMSDATA; the drivers call it with true first and with false only when that list is
        /// empty.
        /// </summary>
        private List<SMSDATA> FindAllSMSForSend(bool GroupSending)
        {
            List<SMSDATA> myList = new List<SMSDATA>();
            using (SqlConnection myConnection = new SqlConnection(_ConSTR))
            {

                using (SqlCommand myCommand = new SqlCommand())
                {
                    myCommand.Connection = myConnection;
                    myCommand.CommandType = CommandType.Text;
                    // ISNULL turns a null SendSms or GroupSending into 0, so rows never touched
                    // count as unsent and as single-recipient rows.
                    myCommand.CommandText = @" SELECT     SMSID, Number, Message, ISNULL(GroupSending, 0) AS GroupSending " +
                        " FROM         dbo.SMSCenter " +
                        " Where    (ISNULL(SendSMS, 0) = 0) ";
                    // True keeps rows flagged 1, while false keeps rows flagged 0 or null, so the
                    // two calls never return the same row.
                    if (GroupSending)
                    {
                        myCommand.CommandText += " AND (GroupSending = 1) ";
                    }
                    else
                    {
                        myCommand.CommandText += " AND (ISNULL(GroupSending, 0) = 0) ";
                    }
                    myCommand.Parameters.Clear();
                    try
                    {
                        myConnection.Open();
                        using (var dr = myCommand.ExecuteReader())
                        {
                            // Ordinals are resolved once before the loop and reused for every row
                            // read.
                            int sMSID = dr.GetOrdinal("SMSID");
                            int number = dr.GetOrdinal("Number");
                            int message = dr.GetOrdinal("Message");
                            int groupSending = dr.GetOrdinal("GroupSending");
                            while (dr.Read())
                            {
                                SMSDATA mySMS = new SMSDATA();
                                if (!dr.IsDBNull(sMSID))
                                {
                                    // The value is converted through its string form; a null
                                    // column leaves the SMSDATA default in place.
                                    mySMS.SMSID = Convert.ToInt64(dr[sMSID].ToString());
                                }
                                if (!dr.IsDBNull(number))
                                {
                                    mySMS.Number = dr[number].ToString();
                                }
                                if (!dr.IsDBNull(message))
                                {
                                    mySMS.Message = dr[message].ToString();
                                }
                                if (!dr.IsDBNull(groupSending))
                                {
                                    // A bit column prints as True or False, which
                                    // Convert.ToBoolean parses back into a bool.
                                    mySMS.GroupSending = Convert.ToBoolean(dr[groupSending].ToString());
                                }
                                myList.Add(mySMS);
                            }
                        }
                        return myList;
                    }
                    catch (Exception ex)
                    {
                        // Nothing is rethrown: a failed open or read returns the rows collected so
                        // far, often an empty list, which callers treat as nothing to send.
                        myerror2 = ex.Message;
                        return myList;
                    }
                }

            }

        }



        /// <summary>
        /// Uses the same row mapping as FindAllSMSForSend, but limits it to unsent group rows and
        /// to at most Topn of them, giving one batch for SendGrouping_ARMANKAVOSH.
        /// </summary>
        private List<SMSDATA> FindTopnSMSForGroupSending(int Topn)
        {
            List<SMSDATA> myList = new List<SMSDATA>();
            using (SqlConnection myConnection = new SqlConnection(_ConSTR))
            {

                using (SqlCommand myCommand = new SqlCommand())
                {
                    myCommand.Connection = myConnection;
                    myCommand.CommandType = CommandType.Text;
                    // Topn is placed directly into TOP(...). With no ORDER BY, SQL Server does not
                    // fix which pending rows fill the batch.
                    myCommand.CommandText = " SELECT   TOP(" + Topn + ")  SMSID, Number, Message, ISNULL(GroupSending, 0) AS GroupSending " +
                        " FROM         dbo.SMSCenter " +
                        " Where    (ISNULL(SendSMS, 0) = 0) AND (GroupSending = 1) ";
                    myCommand.Parameters.Clear();
                    try
                    {
                        myConnection.Open();
                        using (var dr = myCommand.ExecuteReader())
                        {
                            int sMSID = dr.GetOrdinal("SMSID");
                            int number = dr.GetOrdinal("Number");
                            int message = dr.GetOrdinal("Message");
                            int groupSending = dr.GetOrdinal("GroupSending");
                            while (dr.Read())
                            {
                                SMSDATA mySMS = new SMSDATA();
                                if (!dr.IsDBNull(sMSID))
                                {
                                    mySMS.SMSID = Convert.ToInt64(dr[sMSID].ToString());
                                }
                                if (!dr.IsDBNull(number))
                                {
                                    mySMS.Number = dr[number].ToString();
                                }
                                if (!dr.IsDBNull(message))
                                {
                                    mySMS.Message = dr[message].ToString();
                                }
                                if (!dr.IsDBNull(groupSending))
                                {
                                    mySMS.GroupSending = Convert.ToBoolean(dr[groupSending].ToString());
                                }
                                myList.Add(mySMS);
                            }
                        }
                        return myList;
                    }
                    catch (Exception ex)
                    {
                        myerror2 = ex.Message;
                        return myList;
                    }
                }

            }

        }



        /// <summary>
        /// Marks one row by SMSID with the send date, time, result text and sent flag. Failures are
        /// kept in myerror and swallowed, so the caller goes on to the next message.
        /// </summary>
        private void UpdateSendDateTimeOfSMS(long _SmsId, DateTime _SendDate, string _SendTime, String _ReturnCode, bool _SendSms)
        {
            using (SqlConnection myConnection = new SqlConnection(_ConSTR))
            {

                using (SqlCommand myCommand = new SqlCommand())
                {
                    myCommand.Connection = myConnection;
                    myCommand.CommandType = CommandType.Text;
                    myCommand.CommandText = " Update   dbo.SMSCenter "
                                            + " Set SendDate = @SendDate , SendTime=@SendTime, ReturnCode=@ReturnCode, SendSms = @SendSms "
                                            + " Where SMSID = @SMSID ";
                    myCommand.Parameters.Clear();
                    myCommand.Parameters.AddWithValue("@SMSID", _SmsId);
                    myCommand.Parameters.AddWithValue("@SendDate", _SendDate);
                    myCommand.Parameters.AddWithValue("@SendTime", _SendTime);
                    myCommand.Parameters.AddWithValue("@ReturnCode", _ReturnCode);
                    myCommand.Parameters.AddWithValue("@SendSms", _SendSms);
                    try
                    {
                        myConnection.Open();
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        myerror = ex.Message;

                    }
                }

            }
        }

        /// <summary>
        /// Applies the same update to every id in SMSID_ListSTR, which must already be a
        /// parenthesised list such as (5,8,13), as built by SendGrouping_ARMANKAVOSH.
        /// </summary>
        private void UpdateSendDateTimeOfSMSGroupSending(String SMSID_ListSTR, DateTime _SendDate, string _SendTime, String _ReturnCode, bool _SendSms)
        {
            using (SqlConnection myConnection = new SqlConnection(_ConSTR))
            {

                using (SqlCommand myCommand = new SqlCommand())
                {
                    myCommand.Connection = myConnection;
                    myCommand.CommandType = CommandType.Text;
                    myCommand.CommandText = " Update   dbo.SMSCenter "
                                            + " Set SendDate = @SendDate , SendTime=@SendTime, ReturnCode=@ReturnCode, SendSms = @SendSms "
                                            + " Where SMSID IN " + SMSID_ListSTR;
                    myCommand.Parameters.Clear();
                    myCommand.Parameters.AddWithValue("@SendDate", _SendDate);
                    myCommand.Parameters.AddWithValue("@SendTime", _SendTime);
                    myCommand.Parameters.AddWithValue("@ReturnCode", _ReturnCode);
                    myCommand.Parameters.AddWithValue("@SendSms", _SendSms);
                    try
                    {
                        myConnection.Open();
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        myerror = ex.Message;
                        // Rethrowing ends the batch loop in mySendSMSWith_ARMANKAVOSH. Otherwise
                        // rows left unsent by a failed update would be fetched and sent again on
                        // the next pass.
                        throw;
                    }
                }

            }
        }

        /// <summary>
        /// Sends one batch: every row whose text equals the first row's text goes out in a single
        /// request, and all ids in that request are then marked sent, whatever the reply says. The
        /// list must hold at least one row, because myList[0] is read unconditionally.
        /// </summary>
        private void SendGrouping_ARMANKAVOSH(List<SMSDATA> myList, string SmsProviderName, String _ShomarehFerestandeh, String _RamzSite, string _myserial, String _Domain)
        {

            StringBuilder stb = new StringBuilder();
            StringBuilder stbSMSID = new StringBuilder();
            stbSMSID.Append("(");
            // Rows with a different text are skipped and stay unsent, so a later
            // FindTopnSMSForGroupSending call returns them. Row 0 always matches itself, so each
            // batch sends at least one row.
            for (int k = 0; k < myList.Count; k++)
            {
                if (myList[k].Message != myList[0].Message)
                {
                    continue; // a batch carries one text; the other rows go in a later batch
                }
                // A number starting with 0 loses that digit and gains the prefix 98, so 0123
                // becomes 98123. Number must not be null, or Length throws outside any try block.
                if (myList[k].Number.Length > 0)
                {
                    string numberSTR = myList[k].Number;
                    if (myList[k].Number.Substring(0, 1) == "0")
                    {
                        numberSTR = myList[k].Number.Substring(1);
                        myList[k].Number = "98" + numberSTR;
                    }
                }
                // Each kept row appends its number and its id, each followed by a comma; the
                // trailing commas are cut below.
                stb.Append(myList[k].Number + ",");
                stbSMSID.Append(myList[k].SMSID + ",");
            }

            string Receivers = stb.ToString();
            // Dropping the last character removes the trailing comma, so 98123,98456, becomes
            // 98123,98456. For the ids, a closing parenthesis is then added, giving a list such as
            // (5,8).
            Receivers = Receivers.Substring(0, Receivers.Length - 1);
            String SMSID_ListSTR = stbSMSID.ToString();
            SMSID_ListSTR = SMSID_ListSTR.Substring(0, SMSID_ListSTR.Length - 1);
            SMSID_ListSTR += ")";
            // The suffix is added only to the text that is sent, after the text comparison above,
            // so it does not affect which rows join the batch.
            string SmsText = myList[0].Message + "\nلغو11"; //نمونه ساخت لینک لغو
            // Sending a single message
            // This code sends the same message specified by SmsText to each receiver specified by Receivers.
            String resultSTR = SendSmsByARMANKAVOSH(_Domain, _myserial, _RamzSite, System.Guid.NewGuid(), Receivers, SmsText, false, _ShomarehFerestandeh);

            // The raw reply is logged before parsing, so the body is kept even when it is not
            // valid JSON.
            LorlaZa.WriteEventToMyLog(LorlaZa.MySource, "Result:" + resultSTR, EventLogEntryType.Information);
            SMSDA.ResponseMessage myResponseMessage = new ResponseMessage();
            try
            {
                // An empty or non-JSON reply makes Parse throw. A missing IsSuccessful or
                // StatusCode gives a null token whose ToString call throws. Both cases end in the
                // catch below.
                JObject myObj = JObject.Parse(resultSTR);
                JToken myBatchId = myObj["BatchId"];
                JToken myIsSuccessful = myObj["IsSuccessful"];
                JToken myStatusCode = myObj["StatusCode"];

                if (myBatchId != null)
                {
                    // The explicit JToken-to-Guid conversion throws when BatchId is present but
                    // not a Guid, which also goes to the catch.
                    myResponseMessage.BatchId = (Guid)myBatchId;
                }
                myResponseMessage.IsSuccessful = Convert.ToBoolean(myIsSuccessful.ToString());
                myResponseMessage.StatusCode = Convert.ToInt32(myStatusCode.ToString());
            }
            catch (Exception ex)
            {
                // A parse failure still marks the whole batch as sent, with the error text as
                // ReturnCode, so the batch loop moves on instead of sending the same rows again.
                resultSTR = " پیامک ارسال نشد  ERROR : " + ex.Message;
                LorlaZa.WriteEventToMyLog(LorlaZa.MySource, resultSTR, EventLogEntryType.FailureAudit);
                // The current date is passed through MiladiToShamsi and back through
                // ShamsiToMiladi before it is stored, as on every update in this class.
                UpdateSendDateTimeOfSMSGroupSending(SMSID_ListSTR, m_CommonDA.ShamsiToMiladi(m_CommonDA.MiladiToShamsi(DateTime.Now)), m_CommonDA.CurrentTimeLong(), resultSTR, true);
                return;
            }

            string strreturn = "";
            string NowDateSTR;
            // Date and time are taken once per batch, so every row in the batch gets the same
            // stamp.
            NowDateSTR = m_CommonDA.MiladiToShamsi(DateTime.Now);
            DateTime _NowDate = m_CommonDA.ShamsiToMiladi(NowDateSTR);
            String _NowTime = m_CommonDA.CurrentTimeLong();
            // Only StatusCode 0 with IsSuccessful true counts as sent successfully. Code 0 with
            // false records a failure and returns. Every other code, including 12 and codes with
            // no case, falls through to the shared failure record; a code with no case leaves only
            // the prefix as text.
            switch (myResponseMessage.StatusCode)
            {
                case 0:
                    if (myResponseMessage.IsSuccessful == true)
                    {
                        strreturn = " پیامک ارسال شد  StatusCode=" + myResponseMessage.StatusCode.ToString();
                        // Keeps the stored ReturnCode to at most 500 characters.
                        if (strreturn.Length > 500)
                        {
                            strreturn = strreturn.Substring(0, 500);
                        }
                        LorlaZa.WriteEventToMyLog(LorlaZa.MySource, strreturn, EventLogEntryType.SuccessAudit);
                        UpdateSendDateTimeOfSMSGroupSending(SMSID_ListSTR, _NowDate, _NowTime, strreturn, true);
                    }
                    else
                    {
                        strreturn = " پیامک ارسال نشد  StatusCode=" + myResponseMessage.StatusCode.ToString();

                        if (strreturn.Length > 500)
                        {
                            strreturn = strreturn.Substring(0, 500);
                        }
                        LorlaZa.WriteEventToMyLog(LorlaZa.MySource, strreturn, EventLogEntryType.Error);
                        UpdateSendDateTimeOfSMSGroupSending(SMSID_ListSTR, _NowDate, _NowTime, strreturn, true);
                    }
                    return;
                case 1:
                    strreturn = "حساب غیر فعال می باشد";
                    break;
                case 2:
                    strreturn = "حساب منقضی شده است";
                    break;
                case 3:
                    strreturn = "حساب نامعتبر است";
                    break;
                case 4:
                    strreturn = "خطای سرور";
                    break;
                case 5:
                    strreturn = "لیست گیرندگان خالی می باشد";
                    break;
                case 6:
                    strreturn = "فرستنده نامعتبر است";
                    break;
                case 7:
                    strreturn = "اطلاعات ورودی صحیح نمی باشد";
                    break;
                case 8:
                    strreturn = "آی پی نامعتبر می باشد";
                    break;
                case 9:
                    strreturn = "شماره گیرندگان نامعتبر می باشد";
                    break;
                case 10:
                    strreturn = "شماره فرستنده نامعتبر می باشد";
                    break;
                case 11:
                    strreturn = "شماره گیرنده نامعتبر می باشد";
                    break;
                case 12:
                    strreturn = "بدون خطا";
                    break;

            }
            // Every code other than 0 ends here: the text gets the failure prefix, is logged as an
            // error, and the whole batch is still marked sent.
            strreturn = "پیامک ارسال نشد . " + strreturn;
            LorlaZa.WriteEventToMyLog(LorlaZa.MySource, strreturn, EventLogEntryType.Error);
            UpdateSendDateTimeOfSMSGroupSending(SMSID_ListSTR, _NowDate, _NowTime, strreturn, true);

        }



        /// <summary>
        /// Sends one message to one number through SmsService, reading the endpoint, sender and API
        /// key from settings on each call. An empty URL or sender falls back to a built-in default;
        /// an empty API key is passed on unchanged.
        /// </summary>
        private async Task<SmsResponse> sendFarazSMSWithAPIAsync(string customerMobile, string smsBody)
        {

            // A new settings reader is created for each message and replaces m_SoftwareSettingDA
            // each time.
            m_SoftwareSettingDA = new SoftwareSettingDA();
            var URL = m_SoftwareSettingDA.GetStringByName("IpPanelURL");
            if (string.IsNullOrEmpty(URL))
            {
                URL = "https://edge.ippanel.com/v1/api";
            }
            var ShomarehFerestandeh = m_SoftwareSettingDA.GetStringByName("ShomarehFerestandeh");
            if (string.IsNullOrEmpty(ShomarehFerestandeh))
            {
                ShomarehFerestandeh = "983000505";
            }

            var IpPanelApiKey = m_SoftwareSettingDA.GetStringByName("IpPanelAPIKey");

            var _IppSmsService = new SmsService(URL, ShomarehFerestandeh, IpPanelApiKey);
            var smsRequest = new SendSmsModel();
            smsRequest.Recipients = new string[] { customerMobile };
            smsRequest.Message = smsBody;
            var result = await _IppSmsService.SendAsync(smsRequest);
            return result;

        }
        /// <summary>
        /// Being async void, this returns to its caller at the first await, so the caller cannot
        /// wait for completion or catch an exception raised outside the per-row try block.
        /// </summary>
        public async void SendSMSWithFarazSmsAPI()
        {

            m_CommonDA = new CommonDA();
            // Group rows are taken first, and single rows are read only when no group row is
            // pending; when both lists are empty the method returns without logging.
            List<SMSDATA> myList = FindAllSMSForSend(true);
            if (myList.Count == 0)
            {
                myList = FindAllSMSForSend(false);
                if (myList.Count == 0)
                {
                    return;
                }
            }
            string NowDateSTR;
            NowDateSTR = m_CommonDA.MiladiToShamsi(DateTime.Now);
            DateTime _NowDate = m_CommonDA.ShamsiToMiladi(NowDateSTR);
            String _NowTime = m_CommonDA.CurrentTimeLong();
            string strreturn = "";
            // Here each row, group or single, is sent as its own request, and numbers are not
            // rewritten with the 98 prefix as they are in the other driver.
            string[] NumberList = new string[myList.Count];
            string[] MessageList = new string[myList.Count];
            for (int k = 0; k < myList.Count; k++)
            {
                // The loop stops at the first row whose Send flag is already true. Send is set
                // just before the request, so a row counts once within this call.
                if (myList[k].Send == true)
                {
                    break;
                }
                NumberList[k] = myList[k].Number;
                MessageList[k] = myList[k].Message + "\nلغو11"; //نمونه ساخت لینک لغو
                try
                {
                    myList[k].Send = true;
                    // Each await completes before the next row starts, so messages go out one at a
                    // time in list order.
                    SmsResponse result = await sendFarazSMSWithAPIAsync(NumberList[k], MessageList[k]);
                    // A null result or Meta throws here, and the catch below records that as a
                    // failure for this row.
                    if (result.Meta.Status == true)
                    {
                        strreturn = "به شماره " + myList[k].Number + " پیامک ارسال شد  StatusCode=" + result.Meta.Message_Code + " responseFromServer=" + result.Meta.Message;
                        LorlaZa.WriteEventToMyLog(LorlaZa.MySource, strreturn, EventLogEntryType.Information);
                        // The log gets the full text, while only the stored copy is cut to 500
                        // characters.
                        if (strreturn.Length > 500)
                        {
                            strreturn = strreturn.Substring(0, 500);
                        }
                        UpdateSendDateTimeOfSMS(myList[k].SMSID, _NowDate, _NowTime, strreturn, true);
                    }
                    else
                    {
                        strreturn = "به شماره " + myList[k].Number + " پیامک ارسال نشد  StatusCode=" + result.Meta.Message_Code + " responseFromServer=" + result.Meta.Message;
                        LorlaZa.WriteEventToMyLog(LorlaZa.MySource, strreturn, EventLogEntryType.Error);
                        if (strreturn.Length > 500)
                        {
                            strreturn = strreturn.Substring(0, 500);
                        }
                        UpdateSendDateTimeOfSMS(myList[k].SMSID, _NowDate, _NowTime, strreturn, true);
                    }

                }
                catch (Exception ex)
                {
                    strreturn = "به شماره " + myList[k].Number + " پیامک ارسال نشد  ERROR : " + ex.Message;
                    LorlaZa.WriteEventToMyLog(LorlaZa.MySource, strreturn, EventLogEntryType.Error);
                    if (strreturn.Length > 500)
                    {
                        strreturn = strreturn.Substring(0, 500);
                    }
                    // Every path, including an exception, sets the sent flag, so the finder
                    // queries of later runs do not pick this row up again.
                    UpdateSendDateTimeOfSMS(myList[k].SMSID, _NowDate, _NowTime, strreturn, true);
                }

            }

        }
        /// <summary>
        /// Drives the batch endpoint. When group rows are pending, it sends them in batches until
        /// none remain. Otherwise it sends each single row as its own request.
        /// </summary>
        public void mySendSMSWith_ARMANKAVOSH()
        {
            m_SoftwareSettingDA = new SoftwareSettingDA();
            m_CommonDA = new CommonDA();
            String _SmsProviderName = m_SoftwareSettingDA.GetStringByName("SmsProviderName");
            String _ShomarehFerestandeh = m_SoftwareSettingDA.GetStringByName("ShomarehFerestandeh");
            // The site password and serial are stored encrypted and decrypted here with fixed
            // keys. They become the password and user name of the Basic authentication header in
            // SendSmsByARMANKAVOSH.
            String _RamzSite = EncryptionDA.Decrypt(m_SoftwareSettingDA.GetStringByName("RamzSite"), "RAMZ_SITE_KEY_PLACEHOLDER");
            String _myserial = EncryptionDA.Decrypt(m_SoftwareSettingDA.GetStringByName("WelvevikSerial"), "SERIAL_KEY_PLACEHOLDER");
            // Trim matters because this value becomes the host part of the request URL.
            String _Domain = m_SoftwareSettingDA.GetStringByName("SMSWebsiteURL").Trim();
            List<SMSDATA> myList = FindAllSMSForSend(true);
            if (myList.Count > 0)
            {
                // The part count is the first message's length divided by 70, rounded up. For
                // example, 150 characters gives 150 / 70 = 2 with remainder 10, so 3 parts and a
                // batch size of 66.
                int NumOfTextSMS = myList[0].Message.Length / 70;
                int ModOfTextSMS = 0;
                Math.DivRem(myList[0].Message.Length, 70, out ModOfTextSMS);
                if (ModOfTextSMS > 0)
                {
                    NumOfTextSMS += 1;
                }
                int FindTopnSMSForGroupSendingNom;
                // Batch size shrinks as parts grow, keeping characters per batch near 14000 (70 ×
                // 200, 140 × 100, 210 × 66 = 13860). An empty text (0 parts) or more than 5 parts
                // uses 200.
                switch (NumOfTextSMS)
                {
                    case 1:
                        FindTopnSMSForGroupSendingNom = 200; //70 * 200 = 14000 
                        break;
                    case 2:
                        FindTopnSMSForGroupSendingNom = 100; //140   * 100 = 14000 
                        break;
                    case 3:
                        FindTopnSMSForGroupSendingNom = 66;
                        break;
                    case 4:
                        FindTopnSMSForGroupSendingNom = 50;
                        break;
                    case 5:
                        FindTopnSMSForGroupSendingNom = 40;
                        break;
                    default:
                        FindTopnSMSForGroupSendingNom = 200;
                        break;
                }

                // Each pass fetches up to that many pending group rows and sends one batch,
                // marking every row it sent. The loop ends once no pending group row is left, or
                // when the group update rethrows.
                while (true)
                {
                    myList = FindTopnSMSForGroupSending(FindTopnSMSForGroupSendingNom);
                    if (myList.Count == 0)
                    {
                        // After this break myList is empty, so the single-row section below finds
                        // nothing and the method ends with the warning log.
                        break;
                    }
                    SendGrouping_ARMANKAVOSH(myList, _SmsProviderName, _ShomarehFerestandeh, _RamzSite, _myserial, _Domain);
                }


            }
            else
            {
                // Single rows are read only when no group row was pending at the start of this
                // call.
                myList = FindAllSMSForSend(false);
                if (myList.Count == 0)
                {
                    return;
                }
            }

            // Numbers are rewritten in place with the same 0-to-98 rule used for batches, before
            // any request is made.
            for (int k = 0; k < myList.Count; k++)
            {
                if (myList[k].Number.Length > 0)
                {
                    string numberSTR = myList[k].Number;
                    if (myList[k].Number.Substring(0, 1) == "0")
                    { // removing "0" from phone
                        numberSTR = myList[k].Number.Substring(1);
                        myList[k].Number = "98" + numberSTR;
                    }
                }
            }
            if (myList.Count > 0)
            {
                string NowDateSTR;
                NowDateSTR = m_CommonDA.MiladiToShamsi(DateTime.Now);
                DateTime _NowDate = m_CommonDA.ShamsiToMiladi(NowDateSTR);
                String _NowTime = m_CommonDA.CurrentTimeLong();
                string strreturn = "";
                string[] NumberList = new string[myList.Count];
                string[] MessageList = new string[myList.Count];
                // Each row is sent as its own request. The reply is handled as in the batch path,
                // but the result is stored on this row alone.
                for (int k = 0; k < myList.Count; k++)
                {
                    if (myList[k].Send == true)
                    {
                        break;
                    }
                    NumberList[k] = myList[k].Number;
                    MessageList[k] = myList[k].Message + "\nلغو11"; //نمونه ساخت لینک لغو
                    try
                    {
                        myList[k].Send = true;
                        String resultSTR = SendSmsByARMANKAVOSH(_Domain, _myserial, _RamzSite, System.Guid.NewGuid(), NumberList[k], MessageList[k], false, _ShomarehFerestandeh);
                        LorlaZa.WriteEventToMyLog(LorlaZa.MySource, "Result:" + resultSTR, EventLogEntryType.Information);
                        SMSDA.ResponseMessage myResponseMessage = new ResponseMessage();
                        // Parse and conversion errors here jump to the catch below, which records
                        // the error text against this row.
                        JObject myObj = JObject.Parse(resultSTR);
                        JToken myBatchId = myObj["BatchId"];
                        JToken myIsSuccessful = myObj["IsSuccessful"];
                        JToken myStatusCode = myObj["StatusCode"];

                        if (myBatchId != null)
                        {
                            myResponseMessage.BatchId = (Guid)myBatchId;
                        }
                        myResponseMessage.IsSuccessful = Convert.ToBoolean(myIsSuccessful.ToString());
                        myResponseMessage.StatusCode = Convert.ToInt32(myStatusCode.ToString());


                        switch (myResponseMessage.StatusCode)
                        {
                            case 0:
                                if (myResponseMessage.IsSuccessful == true)
                                {
                                    strreturn = "به شماره " + myList[k].Number + " پیامک ارسال شد  StatusCode=" + myResponseMessage.StatusCode.ToString();
                                    if (strreturn.Length > 500)
                                    {
                                        strreturn = strreturn.Substring(0, 500);
                                    }
                                    LorlaZa.WriteEventToMyLog(LorlaZa.MySource, strreturn, EventLogEntryType.SuccessAudit);


                                    UpdateSendDateTimeOfSMS(myList[k].SMSID, _NowDate, _NowTime, strreturn, true);
                                }
                                else
                                {
                                    strreturn = "به شماره " + myList[k].Number + " پیامک ارسال نشد  StatusCode=" + myResponseMessage.StatusCode.ToString();

                                    if (strreturn.Length > 500)
                                    {
                                        strreturn = strreturn.Substring(0, 500);
                                    }
                                    LorlaZa.WriteEventToMyLog(LorlaZa.MySource, strreturn, EventLogEntryType.Error);


                                    UpdateSendDateTimeOfSMS(myList[k].SMSID, _NowDate, _NowTime, strreturn, true);
                                }
                                // continue skips the shared failure record, because the status-0
                                // result has already been stored.
                                continue;
                            case 1:
                                strreturn = "حساب غیر فعال می باشد";
                                break;
                            case 2:
                                strreturn = "حساب منقضی شده است";
                                break;
                            case 3:
                                strreturn = "حساب نامعتبر است";

                                break;
                            case 4:
                                strreturn = "خطای سرور";
                                break;
                            case 5:
                                strreturn = "لیست گیرندگان خالی می باشد";
                                break;
                            case 6:
                                strreturn = "فرستنده نامعتبر است";
                                break;
                            case 7:
                                strreturn = "اطلاعات ورودی صحیح نمی باشد";
                                break;
                            case 8:
                                strreturn = "آی پی نامعتبر می باشد";
                                break;
                            case 9:
                                strreturn = "شماره گیرندگان نامعتبر می باشد";
                                break;
                            case 10:
                                strreturn = "شماره فرستنده نامعتبر می باشد";
                                break;
                            case 11:
                                strreturn = "شماره گیرنده نامعتبر می باشد";
                                break;
                            case 12:
                                strreturn = "بدون خطا";
                                break;
                        }
                        strreturn = "پیامک ارسال نشد . " + strreturn;
                        LorlaZa.WriteEventToMyLog(LorlaZa.MySource, strreturn, EventLogEntryType.Error);

                        UpdateSendDateTimeOfSMS(myList[k].SMSID, _NowDate, _NowTime, strreturn, true);

                    }
                    catch (Exception ex)
                    {
                        // Any exception, such as a failed request or an unreadable reply, marks
                        // the row sent with the error text as ReturnCode.
                        strreturn = "به شماره " + myList[k].Number + " پیامک ارسال نشد  ERROR : " + ex.Message;
                        if (strreturn.Length > 500)
                        {
                            strreturn = strreturn.Substring(0, 500);
                        }
                        LorlaZa.WriteEventToMyLog(LorlaZa.MySource, strreturn, EventLogEntryType.FailureAudit);

                        UpdateSendDateTimeOfSMS(myList[k].SMSID, _NowDate, _NowTime, strreturn, true);
                    }

                }

            }
            else
            {
                LorlaZa.WriteEventToMyLog(LorlaZa.MySource, "پیامی برای ارسال وجود ندارد", EventLogEntryType.Warning);
            }

        }



        /// <summary>
        /// Serializes obj with XmlSerializer for its runtime type and returns the document as one
        /// string; SendVASMessage uses it to build its request body.
        /// </summary>
        public string CreateXML(object obj)
        {

            XmlDocument xmlDoc = new XmlDocument();
            XmlSerializer xmlSerializer = new XmlSerializer(obj.GetType());

            using (MemoryStream memoryStream = new MemoryStream())
            {
                xmlSerializer.Serialize(memoryStream, obj);
                // Serialize leaves the stream at its end, so it must be rewound or Load would read
                // nothing.
                memoryStream.Position = 0;
                xmlDoc.Load(memoryStream);
                return xmlDoc.InnerXml;
            }
        }

        /// <summary>
        /// Reads a ResponseMessage from an XML reply; any parse error is rethrown to the caller.
        /// </summary>
        public ResponseMessage DeserializeXml(string xmlResult)
        {
            XmlSerializer ser = new XmlSerializer(typeof(ResponseMessage));
            StringReader stringReader = new StringReader(xmlResult);
            try
            {
                return (ResponseMessage)ser.Deserialize(stringReader);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Posts a form with the fields smstext and Receivers to port 8080 of the given host under
        /// /Messages/send, using Basic authentication, and returns the raw reply body for the
        /// caller to parse as JSON.
        /// </summary>
        public String SendSmsByARMANKAVOSH(string ip, string username, string password, Guid checkId, string receivers, string smsText, bool isFlash, string senderId)
        {
            string resultSTR = "";
            var restClient = new RestSharp.RestClient("http://" + ip + ":8080/Messages/send");
            restClient.Timeout = -1;
            var request = new RestSharp.RestRequest(RestSharp.Method.POST);

            // add Authorization Basic header, which is created from the passed username+password
            string usernameANDpassword = username + ":" + password;
            // The header value is the Base64 of UTF-8 user:password; for example, user a with
            // password b gives YTpi.
            var bytes = Encoding.UTF8.GetBytes(usernameANDpassword);
            string auth = System.Convert.ToBase64String(bytes);
            request.AddHeader("Authorization", "Basic " + auth);
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddParameter("smstext", smsText);
            request.AddParameter("Receivers", receivers);
            RestSharp.IRestResponse response = restClient.Execute(request);

            // A transport error is only logged. Content is still returned, and if it is empty, the
            // caller's JSON parse throws and the failure is recorded there.
            if (response.ErrorMessage != null)
            {
                LorlaZa.WriteEventToMyLog(LorlaZa.MySource, "response.ErrorMessage:" + response.ErrorMessage, EventLogEntryType.FailureAudit);
            }
            resultSTR = response.Content;


            return resultSTR;
        }


        /// <summary>
        /// Sends through a form post whose fields are joined into the body as given, then reduces
        /// the reply to its comma-separated items.
        /// </summary>
        public String[] SendSmsByFARAZSMS(string username, string password, string receivers, string smsText, string senderId)
        {
            WebRequest request = WebRequest.Create("http://ippanel.com/services.jspd");
            request.Method = "POST";
            string postData = "op=send&uname=" + username + "&pass=" + password + "&message=" + smsText + "&to=" + receivers + "&from=" + senderId;
            byte[] data = Encoding.UTF8.GetBytes(postData);
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;
            Stream stream = request.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Close();

            WebResponse response = request.GetResponse();
            stream = response.GetResponseStream();
            StreamReader reader = new StreamReader(stream);
            // Brackets, double quotes and backslashes are stripped before the split, so a reply
            // such as ["0","12"] becomes the two items 0 and 12.
            string[] returnstr = reader.ReadToEnd().Replace("[", "").Replace("]", "").Replace("\"", "").Replace("\\", "").Split(',');
            reader.Close();
            stream.Close();
            response.Close();
            return returnstr;
        }




        /// <summary>
        /// Posts a JSON body to /Messages/Send and returns the BatchId from the reply, which is
        /// read as XML through DeserializeXml. An unsuccessful reply throws an exception whose
        /// message carries the status code and text inside HTML markup.
        /// </summary>
        public Guid JsonSendSms(string ip, string username, string password, Guid checkId, string receivers, string smsText, bool isFlash, string senderId)
        {
            try
            {
                Sms mySms = new Sms();
                mySms.CheckId = checkId;
                mySms.Receivers = receivers;
                mySms.SmsText = smsText;
                mySms.IsFlash = isFlash;
                mySms.SenderId = senderId;

                //Create your Request string in Json
                string jsonPar = @"{{""SmsText"":""{0}"",""Receivers"":""{1}"",""SenderId"":""{2}""}}";
                // Doubled braces in the format string become literal braces. For example, text hi,
                // receivers 98123 and sender 10 give
                // {"SmsText":"hi","Receivers":"98123","SenderId":"10"}.
                string jsonParams = string.Format(jsonPar, smsText, receivers, senderId);

                //Create your WebRequest object
                WebRequest request = WebRequest.Create(string.Format("http://{0}:8080/Messages/Send", ip));
                request.Method = "POST";
                request.ContentType = "text/json";

                // Set credential
                string usernameANDpassword = username + ":" + password;
                var bytes = Encoding.UTF8.GetBytes(usernameANDpassword);
                request.Headers.Add("authorization", "Basic " + Convert.ToBase64String(bytes));

                //Write Params
                Stream newStream = request.GetRequestStream();
                StreamWriter sw = new StreamWriter(newStream);
                sw.Write(jsonParams);
                // The writer is flushed and closed before GetResponse, so the whole body has been
                // written when the request is sent.
                sw.Flush();
                sw.Close();

                //Send Request and get response from Web Server
                newStream.Close();
                WebResponse response = request.GetResponse();
                Stream stream = response.GetResponseStream();
                StreamReader sr = new StreamReader(stream);
                string ret = sr.ReadToEnd();
                sr.Close();
                stream.Close();
                response.Close();

                //Deal with exception and return your response (transaction ID)
                ResponseMessage result = DeserializeXml(ret);
                if (!result.IsSuccessful)
                    throw new Exception(string.Format("<div style='color:maroon'>StatusCode:{0}<br/>Message:{1}</div>", result.StatusCode, result.Message));
                return result.BatchId;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Asks the /Messages/GetCredit endpoint for the account balance and returns
        /// ResponseMessage.Credit. Like the send methods, it throws with the status code and text
        /// when the reply is not successful.
        /// </summary>
        public decimal GetCredit(string ip, string username, string password)
        {
            //Create your WebRequest object
            WebRequest request = WebRequest.Create(string.Format("http://{0}:8080/Messages/GetCredit", ip));
            request.Method = "POST";
            request.ContentType = "text/xml";

            // Set credential
            string usernameANDpassword = username + ":" + password;
            var bytes = Encoding.UTF8.GetBytes(usernameANDpassword);
            request.Headers.Add("authorization", "Basic " + Convert.ToBase64String(bytes));

            //Send Request and get response from Web Server
            request.GetRequestStream().Close();
            WebResponse response = request.GetResponse();
            Stream stream = response.GetResponseStream();
            StreamReader sr = new StreamReader(stream);
            string ret = sr.ReadToEnd();
            sr.Close();
            stream.Close();
            response.Close();

            //Deal with exception and return your Credit
            ResponseMessage result = DeserializeXml(ret);
            if (!result.IsSuccessful)
                throw new Exception(string.Format("<div style='color:maroon'>StatusCode:{0}<br/>Message:{1}</div>", result.StatusCode, result.Message));
            return result.Credit;
        }

        /// <summary>
        /// Sends one message through the /VASMessages/Send endpoint with an XML body and returns
        /// the BatchId. An unsuccessful reply throws, as in JsonSendSms.
        /// </summary>
        public Guid SendVASMessage(string ip, string username, string password, Guid checkId, string serviceId, string receiver, string groupId, string smsText)
        {
            try
            {
                // The request body is the XML form of this VAS object, so its property names
                // become element names.
                VAS myMessage = new VAS();
                myMessage.CheckId = checkId;
                myMessage.ServiceId = serviceId;
                myMessage.Receiver = receiver;
                myMessage.GroupId = groupId;
                myMessage.SmsText = smsText;

                //Create your Request string in XML 
                string xmlParams = CreateXML(myMessage);


                //Create your WebRequest object
                WebRequest request = WebRequest.Create(string.Format("http://{0}:8080/VASMessages/Send", ip));
                request.Method = "POST";
                request.ContentType = "text/xml";

                // Set credential
                string usernameANDpassword = username + ":" + password;
                var bytes = Encoding.UTF8.GetBytes(usernameANDpassword);
                request.Headers.Add("authorization", "Basic " + Convert.ToBase64String(bytes));

                //Write Params
                Stream newStream = request.GetRequestStream();
                StreamWriter sw = new StreamWriter(newStream);
                sw.Write(xmlParams);
                sw.Flush();
                sw.Close();

                //Send Request and get response from Web Server
                newStream.Close();
                WebResponse response = request.GetResponse();
                Stream stream = response.GetResponseStream();
                StreamReader sr = new StreamReader(stream);
                string ret = sr.ReadToEnd();
                sr.Close();
                stream.Close();
                response.Close();

                //Deal with exception and return your response (transaction ID)
                ResponseMessage result = DeserializeXml(ret);
                if (!result.IsSuccessful)
                    throw new Exception(string.Format("<div style='color:maroon'>StatusCode:{0}<br/>Message:{1}</div>", result.StatusCode, result.Message));
                return result.BatchId;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Carries the arguments of JsonSendSms; the JSON body itself is built from the string
        /// parameters.
        /// </summary>
        public class Sms
        {
            public Guid CheckId { get; set; }
            public string SmsText { get; set; }
            public string Receivers { get; set; }
            public string SenderId { get; set; }
            public bool IsFlash { get; set; }
        }

        /// <summary>
        /// Request body for SendVASMessage, turned into XML by CreateXML.
        /// </summary>
        public class VAS
        {
            public Guid CheckId { get; set; }
            public string ServiceId { get; set; }
            public string Receiver { get; set; }
            public string GroupId { get; set; }
            public string SmsText { get; set; }
        }

        /// <summary>
        /// Reply shape for the endpoints in this class. DeserializeXml fills it through
        /// XmlSerializer, and the two ARMANKAVOSH send paths fill it field by field from JSON.
        /// GetCredit reads only Credit, and the send methods read BatchId.
        /// </summary>
        public class ResponseMessage
        {
            public bool IsSuccessful { get; set; }
            public int StatusCode { get; set; }
            public string Message { get; set; }
            public Guid BatchId { get; set; }
            public decimal Credit { get; set; }
        }








        #endregion
    }
}
