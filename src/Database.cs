/*
 * Wraps each stored procedure the site's pages call in a static method that opens its own SQL
 * Server connection, binds the arguments as VarChar or Int parameters, runs the procedure and
 * returns the first column of the first row as a string. No connection or command is shared
 * between calls, and each is disposed when its using block ends, so the methods can be called in
 * any order. The pages read the returned strings either as status codes such as "0" or "1" or as
 * looked-up values like an ID, username or salt.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

public static class Database
{
    /// <summary>
    /// Read once by the static initializer from the "Sirius" entry in the configuration file; if
    /// that entry is missing, the indexer yields null and reading ConnectionString throws, which
    /// surfaces as a TypeInitializationException on the first use of Database.
    /// </summary>
    private static string ConnectionString = ConfigurationManager.ConnectionStrings["Sirius"].ConnectionString;

    // User Registration
    public static string RegisterUser(string Username, string Password, string Email, string Salt)
    {
        // Password arrives already hashed with Salt by the caller, and both are stored so a later
        // login can rehash the typed password the same way; Register treats a result of "0" as
        // success and "1" as a username already in use.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("RegisterUser", sqlCon))
            {
                // StoredProcedure makes the command text be taken as a procedure name rather than
                // SQL, with the parameters matched by name.
                sqlCmd.CommandType = CommandType.StoredProcedure;

                // Values go to the server as typed parameters rather than being spliced into SQL
                // text; with no size given, the VarChar length is taken from each value.
                sqlCmd.Parameters.Add("@Username", System.Data.SqlDbType.VarChar).Value = Username;
                sqlCmd.Parameters.Add("@Password", System.Data.SqlDbType.VarChar).Value = Password;
                sqlCmd.Parameters.Add("@Email", System.Data.SqlDbType.VarChar).Value = Email;
                sqlCmd.Parameters.Add("@Salt", System.Data.SqlDbType.VarChar).Value = Salt;

                // The connection is opened only after the parameters are set, held for one round
                // trip, and closed by the using block even if ExecuteScalar throws.
                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    public static string LoginUser(string Username, string Password)
    {
        // Password must already be hashed with this user's stored salt, because the procedure
        // receives only the hash; Default reads "0" as a match and "1" as a failed login.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("LoginUser", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@Username", System.Data.SqlDbType.VarChar).Value = Username;
                sqlCmd.Parameters.Add("@Password", System.Data.SqlDbType.VarChar).Value = Password;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    // User Membership

    public static string GetUserMembership(string Username)
    {
        // If the procedure returns a NULL value, ExecuteScalar gives DBNull, whose ToString is an
        // empty string.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("GetMembership", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@Username", System.Data.SqlDbType.VarChar).Value = Username;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    public static string SetUserMembership(string Username, string Membership)
    {
        // Both values are passed as VarChar, so the membership level travels as text.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("SetMembership", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@Username", System.Data.SqlDbType.VarChar).Value = Username;
                sqlCmd.Parameters.Add("@Membership", System.Data.SqlDbType.VarChar).Value = Membership;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    public static string GetUserUsername(string ID)
    {
        // ID is sent as a VarChar string; Default passes in the value returned by GetUserID.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("GetUsername", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@ID", System.Data.SqlDbType.VarChar).Value = ID;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    public static string SetUserUsername(string Username, string NewUsername)
    {
        // Username selects the row and NewUsername is the replacement value.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("SetUsername", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@Username", System.Data.SqlDbType.VarChar).Value = Username;
                sqlCmd.Parameters.Add("@NewUsername", System.Data.SqlDbType.VarChar).Value = NewUsername;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    // Get User Information
    public static string GetUserID(string Username)
    {
        // The ID returned here is the key that GetUserUsername and GetSalt need, so it is fetched
        // first during login.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("GetUserID", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@Username", System.Data.SqlDbType.VarChar).Value = Username;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    public static string GetSalt(string ID)
    {
        // Keyed by ID rather than username, so a caller must look up the ID before it can fetch
        // the salt.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("GetSalt", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@ID", System.Data.SqlDbType.VarChar).Value = ID;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    public static string SilenceUser(string Username, int Type)
    {
        // Type is sent as an Int, unlike the string parameters used elsewhere.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("SilenceUser", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@Username", System.Data.SqlDbType.VarChar).Value = Username;
                sqlCmd.Parameters.Add("@Type", System.Data.SqlDbType.Int).Value = Type;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    public static string CheckSilence(string Username)
    {
        // Returns the procedure's silence status for the user as a string.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("CheckSilence", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@Username", System.Data.SqlDbType.VarChar).Value = Username;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    public static string BanUser(string Username, int Type)
    {
        // Type is sent as an Int alongside the username.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("BanUser", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@Username", System.Data.SqlDbType.VarChar).Value = Username;
                sqlCmd.Parameters.Add("@Type", System.Data.SqlDbType.Int).Value = Type;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    public static string CheckBan(string Username)
    {
        // Default and Shout both treat "1" as banned and any other result as not banned.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("CheckBan", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@Username", System.Data.SqlDbType.VarChar).Value = Username;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }

    public static string CheckSmilies(string SmilieCode)
    {
        // The smilie code is passed as VarChar and the procedure's scalar result is returned as
        // text.
        using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
        {
            using (SqlCommand sqlCmd = new SqlCommand("CheckSmilies", sqlCon))
            {
                sqlCmd.CommandType = CommandType.StoredProcedure;

                sqlCmd.Parameters.Add("@SmilieCode", System.Data.SqlDbType.VarChar).Value = SmilieCode;

                sqlCon.Open();
                return sqlCmd.ExecuteScalar().ToString();
            }
        }
    }
}
