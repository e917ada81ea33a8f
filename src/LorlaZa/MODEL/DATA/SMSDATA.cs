/*
 * Holds one message record: the recipient number, the message text, a sent flag, and the insert
 * and send moments, each kept as a date plus a separate time string.
 */
using System;

namespace LorlaZa.MODEL.DATA
{
    public class SMSDATA
    {
        public long SMSID { get; set; }
        public int UserId { get; set; }
        public string Number { get; set; }
        public string Message { get; set; }
        public bool Send { get; set; }
        public DateTime InsertDate { get; set; }
        public string InsertTime { get; set; }
        public DateTime SendDate { get; set; }
        public string SendTime { get; set; }
        public int CustomerId { get; set; }
        public bool GroupSending { get; set; }
    }
}
