/*
 * Converts dates and numbers to and from the string forms used elsewhere: Persian-calendar dates
 * as "yyyy/MM/dd", the current time as "HH:mm:ss", and decimals written with "/" as the decimal
 * point. The methods keep no shared state, and each can be called on its own.
 */
using System;
using System.Globalization;

namespace LorlaZa.MODEL.DA
{
    public class CommonDA
    {
        /// <summary>
        /// Month and day are zero-padded, so Persian year 1402, month 7, day 3 becomes
        /// "1402/07/03".
        /// </summary>
        public string MiladiToShamsi(DateTime MiladiDate)
        {
            PersianCalendar objDate = new PersianCalendar();
            String year = objDate.GetYear(MiladiDate).ToString();
            String month = objDate.GetMonth(MiladiDate).ToString();
            if (month.Length == 1)
                month = "0" + month;
            String day = objDate.GetDayOfMonth(MiladiDate).ToString();
            if (day.Length == 1)
                day = "0" + day;
            return year + "/" + month + "/" + day;
        }


        /// <summary>
        /// Reads fixed positions: the year from characters 0–3, the month from 5–6 and the day from
        /// 8–9. Only the padded form from MiladiToShamsi parses correctly; "1402/7/3" does not. The
        /// returned time is midnight.
        /// </summary>
        public DateTime ShamsiToMiladi(string ShamsiDate)
        {
            PersianCalendar pc = new PersianCalendar();
            int year = Convert.ToInt32(ShamsiDate.Substring(0, 4));
            int month = Convert.ToInt32(ShamsiDate.Substring(5, 2));
            int day = Convert.ToInt32(ShamsiDate.Substring(8, 2));
            return pc.ToDateTime(year, month, day, 0, 0, 0, 0);
        }

        /// <summary>
        /// Gives 24-hour time with each part zero-padded; for example 9:05:07 becomes "09:05:07".
        /// </summary>
        public String CurrentTimeLong()
        {
            string MyHour = Convert.ToString(DateTime.Now.Hour);
            string MyMinute = Convert.ToString(DateTime.Now.Minute);
            string MySecond = Convert.ToString(DateTime.Now.Second);
            if (MyHour.Length == 1)
                MyHour = "0" + MyHour;
            if (MyHour.Length == 0)
                MyHour = "00";
            if (MyMinute.Length == 1)
                MyMinute = "0" + MyMinute;
            if (MyMinute.Length == 0)
                MyMinute = "00";
            if (MySecond.Length == 1)
                MySecond = "0" + MySecond;
            if (MySecond.Length == 0)
                MySecond = "00";
            return MyHour + ":" + MyMinute + ":" + MySecond;
        }

        /// <summary>
        /// Accepts "/" or "." as the decimal point and parses with the current culture. It formats
        /// to six decimals, trims trailing zeros and any bare point, then writes the point back as
        /// "/". Worked example: "12/500" → 12.5 → "12.500000" → "12.5" → "12/5".
        /// </summary>
        public string FixedMyNumber(string myZeroNumber)
        {
            string Result = "";
            myZeroNumber = myZeroNumber.Replace('/', '.');
            decimal myNumber;
            myNumber = decimal.Parse(myZeroNumber);
            myZeroNumber = string.Format("{0:N6}", myNumber);
            // Moves a trailing minus sign to the front, or drops a trailing plus sign, for
            // cultures whose N format puts the sign after the number.
            if (myNumber < 0)
            {
                if (myZeroNumber.Substring(myZeroNumber.Length - 1) == "-")
                    myZeroNumber = "-" + myZeroNumber.Substring(0, myZeroNumber.Length - 1);
                if (myZeroNumber.Substring(myZeroNumber.Length - 1) == "+")
                    myZeroNumber = myZeroNumber.Substring(0, myZeroNumber.Length - 1);
            }
            if (myNumber == 0) return "0";
            bool myHasPoint = false;
            for (int i = 0; i < myZeroNumber.Length; i++)
            {
                if (myZeroNumber.Substring(i, 1) == "." || myZeroNumber.Substring(i, 1) == "/")
                {
                    myHasPoint = true;
                    break;
                }
            }
            if (myHasPoint == true)
            {
                // Walks back from the end and cuts the string after the first character that is
                // either the point or a non-zero digit.
                for (int i = myZeroNumber.Length; i > 0; i--)
                {
                    if (myZeroNumber.Substring(i - 1, 1) == "." || myZeroNumber.Substring(i - 1, 1) == "/")
                    {
                        Result = myZeroNumber.Substring(0, i);
                        break;
                    }
                    if (myZeroNumber.Substring(i - 1, 1) != "0")
                    {
                        Result = myZeroNumber.Substring(0, i);
                        break;
                    }
                }
            }
            else
            {
                Result = myZeroNumber;
            }
            // Removes a point left with no digits after it, so "7.000000" trimmed to "7." becomes
            // "7".
            if (Result.Substring(Result.Length - 1) == "." || Result.Substring(Result.Length - 1) == "/")
            {
                Result = Result.Substring(0, Result.Length - 1);
            }
            // Group separators from the N6 format stay in the result; with comma grouping, 1234.5
            // becomes "1,234/5".
            return Result.Replace(".", "/");
        }

    }
}
