using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LorlaZa.Tests
{
    // The stand-ins that run.sh starts for the tests: SQL Server on 127.0.0.1:1433 and the SMS gateway on 127.0.0.1:8080,
    // with the account below.
    static class StandIns
    {
        public const string Serial = "velmeria", Password = "ramz1234", ApiKey = "ippanel-key", Uname = "velmeria", Pass = "ramz1234";

        /// <summary>
        /// Each call opens its own connection and returns the first column of the first row, or
        /// null when no row comes back.
        /// </summary>
        public static object Sql(string sql)
        {
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["MyConstring"].ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Deleting first leaves one row for the name even if it already existed.
        /// </summary>
        public static void Setting(string name, string value)
        {
            Sql($"DELETE FROM dbo.Setup1 WHERE Name = '{name}'");
            Sql($"INSERT INTO dbo.Setup1 (Name, StringValue) VALUES ('{name}', '{value}')");
        }

        // Runs the action while the database refuses every update of the table.
        public static void RefusingUpdates(string table, Action action)
        {
            Sql($"CREATE TRIGGER TestRefuse BEFORE UPDATE ON {table} BEGIN SELECT RAISE(ABORT, 'refused'); END");
            try { action(); }
            finally { Sql("DROP TRIGGER TestRefuse"); }
        }

        // Encrypts the way EncryptionDA.Decrypt reads.
        public static string Encrypt(string text, string password)
        {
            var pdb = new PasswordDeriveBytes(password, new byte[13]);
            var alg = Rijndael.Create();
            alg.Key = pdb.GetBytes(32);
            // One deriver feeds both values, so the IV is the 16 bytes after the key.
            alg.IV = pdb.GetBytes(16);
            // UTF-16, so each character becomes two plaintext bytes.
            var plain = Encoding.Unicode.GetBytes(text);
            return Convert.ToBase64String(alg.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
        }

        public static string Outbox()
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return client.DownloadString("http://127.0.0.1:8080/outbox");
        }
    }
}
