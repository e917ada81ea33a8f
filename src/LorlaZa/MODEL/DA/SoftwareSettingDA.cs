/*
 * Reads and writes named settings in the Setup1 table, where rows are looked up by Name and the
 * value sits in a StringValue, BooleanValue or DecimalValue column. Each getter opens its own
 * connection from the configured connection string, reads the first matching row, and falls back
 * to an empty string, false or 0 when that column is NULL. When no row exists, the getter passes
 * its still-open command to the matching Insert method, so the default is stored under that name
 * and later reads find it. The getters catch every exception and return the default, while
 * UpdateDecimal rethrows.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;

namespace LorlaZa.MODEL.DA
{
    public class SoftwareSettingDA
    {
        /// <summary>
        /// Read once per instance; every method opens and disposes its own connection with it.
        /// </summary>
        private string _ConSTR;
        public SoftwareSettingDA()
        {
            // The configuration indexer yields null for an absent entry, so construction fails if
            // MyConstring is not configured.
            _ConSTR = ConfigurationManager.ConnectionStrings["MyConstring"].ConnectionString;
        }

        /// <summary>
        /// Returns the StringValue stored under the name, or an empty string when the row is
        /// missing, the column is NULL or any step throws; a missing row is also created holding
        /// that empty string.
        /// </summary>
        public string GetStringByName(string Setup1Name)
        {
            string value = "";
            using (SqlConnection conn = new SqlConnection(this._ConSTR))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "select StringValue from Setup1 where Name=@Name";
                    cmd.Parameters.Clear();
                    // The name is bound as a parameter rather than spliced into the SQL text.
                    cmd.Parameters.AddWithValue("@Name", Setup1Name);

                    try
                    {
                        conn.Open();
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            // Only the first matching row is read; HasRows reports whether the
                            // query returned any row at all, so the check still works after Read.
                            dr.Read();
                            if (dr.HasRows)
                            {

                                int s = dr.GetOrdinal("StringValue");
                                if (!dr.IsDBNull(s))
                                {
                                    value = Convert.ToString(dr[s]);
                                }
                            }
                            else
                            {
                                // The reader is closed first because the same connection cannot
                                // run another command while a reader on it is still open.
                                dr.Close();
                                // Example: for an unknown name X, a row X with an empty
                                // StringValue is stored, and an empty string is returned; the next
                                // call finds that row.
                                InsertString(Setup1Name, value, cmd);
                            }                            
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            return value;
        }
        /// <summary>
        /// Expects a command whose connection is already open, and overwrites its text and
        /// parameters. Only Name and StringValue are set, so the other value columns take whatever
        /// the table gives them by default.
        /// </summary>
        public void InsertString(string Name, string StringValue, SqlCommand theCommand)
        {
            theCommand.CommandText = "Insert Into Setup1  (Name,StringValue )" +
              " Values  (@Name,@StringValue)";
            theCommand.Parameters.Clear();
            theCommand.Parameters.AddWithValue("@Name", Name);
            theCommand.Parameters.AddWithValue("@StringValue", StringValue);

            theCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Same lookup-or-create flow as GetStringByName, for BooleanValue; false is the result for
        /// NULL or failure and is also the value inserted for a new name.
        /// </summary>
        public bool GetBoolByName(string Setup1Name)
        {
            bool  value = false;
            using (SqlConnection conn = new SqlConnection(this._ConSTR))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "select BooleanValue from Setup1 where Name=@Name";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@Name", Setup1Name);

                    try
                    {
                        conn.Open();
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            dr.Read();
                            if (dr.HasRows)
                            {

                                int s = dr.GetOrdinal("BooleanValue");
                                if (!dr.IsDBNull(s))
                                {
                                    value = Convert.ToBoolean(dr[s]);
                                }
                            }
                            else
                            {
                                dr.Close();
                                InsertBoolean(Setup1Name, value, cmd);
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            return value;
        }
        public void InsertBoolean(string Name, bool BooleanValue, SqlCommand theCommand)
        {
            theCommand.CommandText = "Insert Into Setup1  (Name,BooleanValue )" +
              " Values  (@Name,@BooleanValue)";
            theCommand.Parameters.Clear();
            theCommand.Parameters.AddWithValue("@Name", Name);
            theCommand.Parameters.AddWithValue("@BooleanValue", BooleanValue);

            theCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Same flow for DecimalValue, with 0 as the fallback and as the stored value for a new
        /// name; for example, a first call for X inserts X with 0 and returns 0.
        /// </summary>
        public decimal GetDecimalByName(string Setup1Name)
        {
            decimal value;
            value = 0;
            using (SqlConnection conn = new SqlConnection(this._ConSTR))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "select DecimalValue from Setup1 where Name=@Name";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@Name", Setup1Name);

                    try
                    {
                        conn.Open();
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            dr.Read();
                            if (dr.HasRows)
                            {

                                int s = dr.GetOrdinal("DecimalValue");
                                if (!dr.IsDBNull(s))
                                {
                                    value = Convert.ToDecimal(dr[s]);
                                }
                            }
                            else
                            {
                                dr.Close();
                                InsertDecimal(Setup1Name, value, cmd);
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            return value;
        }
        public void InsertDecimal(string Name, decimal DecimalValue, SqlCommand theCommand)
        {
            theCommand.CommandText = "Insert Into Setup1  (Name,DecimalValue )" +
              " Values  (@Name,@DecimalValue)";
            theCommand.Parameters.Clear();
            theCommand.Parameters.AddWithValue("@Name", Name);
            theCommand.Parameters.AddWithValue("@DecimalValue", DecimalValue);

            theCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Sets DecimalValue on every row with this name; a name with no row changes nothing and
        /// inserts nothing, so GetDecimalByName must have created it first. Unlike the getters,
        /// failures reach the caller.
        /// </summary>
        public void UpdateDecimal(string Name, decimal decimalval)
        {
            using (SqlConnection conn = new SqlConnection(this._ConSTR))
            {
                using (SqlCommand cmd = new SqlCommand())
                {

                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "update Setup1 set DecimalValue=@DecimalValue " +
                        " where Name=@Name";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@Name", Name);
                    cmd.Parameters.AddWithValue("@DecimalValue", decimalval);

                    try
                    {
                        conn.Open();

                        cmd.ExecuteNonQuery();
                    }
                    catch ( Exception ex)
                    {
                        throw;
                    }
                }
            }
        }
    }
}
