/*
 * Builds a SQL Server connection string from application settings, either from an encrypted file
 * or directly from the ConnectionString setting, and records an application ID, error message and
 * description through a stored procedure. Each instance builds its string once, at construction,
 * and holds one connection that LogInDB opens, uses and closes within a single call. Failures in
 * building the string or in logging are caught inside the class and not passed on to the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace LOGS
{
    public class ClsLogInDB
    {
        /// <summary>
        /// Runs DecryptConnectionPassword for every new instance; if that returns an empty string,
        /// the later Open fails and LogInDB's catch absorbs the error.
        /// </summary>
        SqlConnection connection = new SqlConnection(DecryptConnectionPassword());

        private static string DecryptConnectionPassword()
        {
            string ConnectionString = string.Empty;
            try
            {
                // ToLower makes the match case-insensitive, so "True" also selects the encrypted
                // branch; a missing setting throws here and the outer catch returns an empty
                // string.
                if (System.Configuration.ConfigurationManager.AppSettings["EncryptConnection"].ToLower() == "true")
                {
                    CryptoXML.XMLEncryptor XMLEncryptor = new CryptoXML.XMLEncryptor("<ENCRYPTION_KEY_NAME>", "<ENCRYPTION_KEY_PASSWORD>");
                    DataSet ds = XMLEncryptor.ReadEncryptedXML(AppDomain.CurrentDomain.BaseDirectory + "\\EncryptedConnection.enc");
                    // With no rows, ConnectionString stays empty; a DataSet with no tables throws
                    // on Tables[0] and ends in the catch.
                    if (ds != null && (ds.Tables[0].Rows.Count > 0))
                    {
                        // The first row's columns are read by position: server, database, user,
                        // password, async flag (not used), max pool size.
                        string Source = ds.Tables[0].Rows[0][0].ToString();
                        string Database = ds.Tables[0].Rows[0][1].ToString();
                        string UserId = ds.Tables[0].Rows[0][2].ToString();
                        string Password = ds.Tables[0].Rows[0][3].ToString();
                        string MaxPoolSize = ds.Tables[0].Rows[0][5].ToString();
                        // The values are joined as they stand, with nothing escaped, so a value
                        // containing ';' would add further keywords to the string.
                        ConnectionString = "Server=" + Source + "; Database=" + Database + "; User Id=" + UserId + "; Password=" + Password + "; Max Pool Size=" + MaxPoolSize;
                    }
                }
                else
                    ConnectionString = System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionString").ToString();

                if (ConnectionString == string.Empty)
                    return "";
                else
                    return ConnectionString;
            }
            catch (Exception)
            {
                return "";
            }
        }
        private bool Open_DB_Connection()
        {
            try
            {
                // Only a Closed connection is opened; in any other state the method still returns
                // true.
                if (connection.State == System.Data.ConnectionState.Closed)
                    connection.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        private bool Close_SQL_Connection()
        {
            try
            {
                if (connection.State == System.Data.ConnectionState.Open)
                    connection.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public void LogInDB(string ApplicationID, string ErrorMessage, string ErrorDesc)
        {
            SqlCommand cmd = null;

            string strSPName = string.Empty;
            try
            {
                strSPName = "PROC_INSERT_TXN_API_ETMS_LOG";
                // The result is ignored: if opening failed, ExecuteNonQuery throws and the empty
                // catch below swallows it.
                Open_DB_Connection();

                cmd = new SqlCommand();
                cmd.Connection = connection;
                cmd.CommandText = strSPName;
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@P_APP_ID", SqlDbType.VarChar).Value = ApplicationID;
                cmd.Parameters.Add("@P_ERROR_MESSAGE", SqlDbType.VarChar).Value = ErrorMessage;
                cmd.Parameters.Add("@P_ERROR_DESC", SqlDbType.VarChar).Value = ErrorDesc;

                // CommandTimeout is in seconds, so 1200 allows the procedure up to 20 minutes.
                cmd.CommandTimeout = 1200;

                cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch (Exception)
            {
                
            }
            finally
            {
                // Runs on success and on failure, so the shared connection is closed after each
                // call and can be reopened by the next one.
                Close_SQL_Connection();
            }

        }

    }
}
