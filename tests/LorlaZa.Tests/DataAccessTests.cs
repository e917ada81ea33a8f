using System;
using LorlaZa.MODEL.DA;
using Xunit;

namespace LorlaZa.Tests
{
    public class DataAccessTests
    {
        [Fact]
        public void ConvertsDatesTimesAndNumbers()
        {
            var common = new CommonDA();
            Assert.Equal("1405/01/01", common.MiladiToShamsi(new DateTime(2026, 3, 21)));
            Assert.Equal("1403/12/30", common.MiladiToShamsi(new DateTime(2025, 3, 20)));
            Assert.Equal(new DateTime(2025, 3, 20), common.ShamsiToMiladi("1403/12/30"));

            var before = DateTime.Now.ToString("HH:mm:ss");
            var time = common.CurrentTimeLong();
            Assert.True(time == before || time == DateTime.Now.ToString("HH:mm:ss"), time);

            Assert.Equal("12/5", common.FixedMyNumber("12.500"));
            Assert.Equal("7", common.FixedMyNumber("7/000"));
            Assert.Equal("-3/25", common.FixedMyNumber("-3.250"));
            Assert.Equal("0", common.FixedMyNumber("0.000"));
        }

        [Fact]
        public void DecryptsWhatWasEncryptedWithItsPassword()
        {
            Assert.Equal("سریال-123", EncryptionDA.Decrypt(StandIns.Encrypt("سریال-123", "SERIAL_KEY_PLACEHOLDER"), "SERIAL_KEY_PLACEHOLDER"));
        }

        [Fact]
        public void ReadsCreatesAndUpdatesSettings()
        {
            StandIns.Sql("DELETE FROM dbo.Setup1 WHERE Name LIKE 'Test%'");
            StandIns.Sql("INSERT INTO dbo.Setup1 (Name, StringValue, BooleanValue, DecimalValue) VALUES ('TestStored', 'سلام', 1, 12.5)");
            var settings = new SoftwareSettingDA();
            Assert.Equal("سلام", settings.GetStringByName("TestStored"));
            Assert.True(settings.GetBoolByName("TestStored"));
            Assert.Equal(12.5m, settings.GetDecimalByName("TestStored"));

            Assert.Equal("", settings.GetStringByName("TestMissingString"));
            Assert.False(settings.GetBoolByName("TestMissingBool"));
            Assert.Equal(0m, settings.GetDecimalByName("TestMissingDecimal"));
            Assert.Equal(3L, StandIns.Sql("SELECT count(*) FROM dbo.Setup1 WHERE Name LIKE 'TestMissing%'"));

            settings.UpdateDecimal("TestStored", 7.25m);
            Assert.Equal(7.25m, settings.GetDecimalByName("TestStored"));
            StandIns.RefusingUpdates("Setup1", () => Assert.Throws<System.Data.SqlClient.SqlException>(() => settings.UpdateDecimal("TestStored", 1m)));
        }
    }
}
