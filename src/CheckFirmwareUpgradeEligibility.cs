/*
 * Decides whether a subscriber's device is due for an automatic firmware update and returns a
 * customer-facing message saying so. The caller fills the properties on an instance and passes
 * that instance to checkEligibilityStatus; the method reads the properties of the argument, not of
 * the instance it is called on. Input checks always run first. The first populated search wins:
 * MAC address, then zip code plus phone number, then account number plus zip code. Each search
 * runs its own stored procedure and turns the returned count into one of two fixed messages.
 * Validation failures, lookup results and caught exceptions all come back as plain strings rather
 * than being thrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

namespace CheckFirmwareUpgradeEligibility
{
    /// <summary>
    /// This Class is used to check if the underlying device requires a software upgrade
    /// </summary>
    public class ClsCheckLegacyWIFI:ICheckLegacyWIFI
    {
        /// <summary>
        /// Input fields for the three kinds of search. They start as null, but the checks compare
        /// against "" only, so a null field counts as filled in; callers are expected to set each
        /// unused field to "".
        /// </summary>
        private string _AccountNumber = null;
        private string _MacAddress = null;
        private string _PhoneNumber = null;
        private string _ZipCodePhone = null;
        private string _ZipCodeAccount = null;

        public string AccountNumber
        {
            get { return _AccountNumber; }
            set { _AccountNumber = value; }
        }

        public string MacAddress
        {
            get { return _MacAddress; }
            set { _MacAddress = value; }
        }

        public string PhoneNumber
        {
            get { return _PhoneNumber; }
            set { _PhoneNumber = value; }
        }

        public string ZipCodePhone
        {
            get { return _ZipCodePhone; }
            set { _ZipCodePhone = value; }
        }

        public string ZipCodeAccount
        {
            get { return _ZipCodeAccount; }
            set { _ZipCodeAccount = value; }
        }

        /// <summary>
        /// This function is used to check the eligibitlity should call each time the page loads
        /// </summary>
        /// <param name="objClsCheckLegacyWIFI">Subscriber details</param>
        /// <returns>Eligibility Status</returns>
        public string checkEligibilityStatus(ClsCheckLegacyWIFI objClsCheckLegacyWIFI)
        {
            // Holds the single string that is returned: a validation message, a lookup message, an
            // exception message, or "" if no search branch matched.
            string strEligibilityStatus = string.Empty;
            try
            {
                // A non-empty result here means the input failed, and that message is returned
                // without querying for eligibility; only "" lets a search run.
                strEligibilityStatus = CheckInputValidation(objClsCheckLegacyWIFI); // Input validation
                if (strEligibilityStatus == "")
                {
                    // The branch order sets the priority when several groups are filled: a
                    // non-empty MAC address is searched even if phone or account fields are also
                    // present.
                    if (objClsCheckLegacyWIFI.MacAddress != "") //If MacAddress is not empty call this function.
                    {
                        strEligibilityStatus = GetEligibilityStatussMAC(objClsCheckLegacyWIFI);
                    }
                    else if (objClsCheckLegacyWIFI.ZipCodePhone != "" && objClsCheckLegacyWIFI.PhoneNumber != "") //If the intent of the input was to do a Phone + Zipcode search
                    {
                        // Repeats the phone and zip checks because this branch can be reached when
                        // validation took a different path. For example, "12345" with
                        // "555-123-4567" passes, while "1234a" or a 4-digit zip returns the
                        // message.
                        bool blnOnlyNumbersZipCodePhone = Regex.IsMatch(objClsCheckLegacyWIFI.ZipCodePhone, "^\\d+$"); //Test Zipcode only contains numbers
                        bool blnPhoneNumberStatus = ValidatePhoneNumber(objClsCheckLegacyWIFI.PhoneNumber); //Test for a valid phone number
                        if (!blnOnlyNumbersZipCodePhone || !blnPhoneNumberStatus)
                        {
                            strEligibilityStatus = "10 digit phone number and 5 digit zipcode are required.";
                        }
                        else if (objClsCheckLegacyWIFI.ZipCodePhone.Length != 5)
                        {
                            strEligibilityStatus = "10 digit phone number and 5 digit zipcode are required.";
                        }
                        else
                        {
                            // Zipcode and phone number valid input go ahead and search
                            strEligibilityStatus = GetEligibilityStatussZipPhone(objClsCheckLegacyWIFI);
                        }
                    }
                    else if (objClsCheckLegacyWIFI.AccountNumber != "" && objClsCheckLegacyWIFI.ZipCodeAccount != "") //If the intent of the input was to do a Zipcode + Account search
                    {
                        // Both values must be all digits, the zip exactly 5 long and the account
                        // exactly 16 long. For example, a 15-digit account with a 5-digit zip
                        // stops at the length check.
                        bool blnOnlyNumbersAccount = Regex.IsMatch(objClsCheckLegacyWIFI.AccountNumber, "^\\d+$"); //Test for account # only contains numbers
                        bool blnOnlyNumbersZipCodeAccount = Regex.IsMatch(objClsCheckLegacyWIFI.ZipCodeAccount, "^\\d+$"); //Test Zipcode only contains numbers
                        if (!blnOnlyNumbersAccount || !blnOnlyNumbersZipCodeAccount)
                        {
                            strEligibilityStatus = "A 16 digit account number and 5 digit Zipcode are required.";
                        }
                        else if (objClsCheckLegacyWIFI.ZipCodeAccount.Length != 5)
                        {
                            strEligibilityStatus = "A 16 digit account number and 5 digit Zipcode are required.";
                        }
                        else if (objClsCheckLegacyWIFI.AccountNumber.Length != 16)
                        {
                            strEligibilityStatus = "A 16 digit account number and 5 digit Zipcode are required.";
                        }
                        else
                        {
                            //All inputs good go ahead and search
                            strEligibilityStatus = GetEligibilityStatussZIPAcc(objClsCheckLegacyWIFI);
                        }
                    }
                }
            }
            catch (Exception exception)
            {

                // Any exception from validation or routing, including a database error in the MAC
                // hex check, is returned to the caller as its message text.
                strEligibilityStatus = exception.Message;
            }

            return strEligibilityStatus;
        }

        /// <summary>
        /// This function is used to validate the input from  page </summary>
        /// <param name="objClsCheckLegacyWIFI">Subscriber Details</param>
        /// <returns>input validation</returns>
        private string CheckInputValidation(ClsCheckLegacyWIFI objClsCheckLegacyWIFI)
        {
            // Returns "" when the input passes, or a message naming the required format. Only the
            // first non-empty field in the order below decides which rules apply.
            string strInputValidation = string.Empty;

            // All five fields empty means there is nothing to search by.
            if (objClsCheckLegacyWIFI.AccountNumber == "" && objClsCheckLegacyWIFI.ZipCodePhone == "" && objClsCheckLegacyWIFI.ZipCodeAccount == "" && objClsCheckLegacyWIFI.PhoneNumber == "" && objClsCheckLegacyWIFI.MacAddress == "")
            {
                strInputValidation = "Form is missing required component, check your entries and try again.";
            }
            else if (objClsCheckLegacyWIFI.MacAddress != "")//This checks for hex characters
            {
                int nonHexPosition = 0;
                // PATINDEX returns the 1-based position of the first character outside 0-9, A-F
                // and a-f, or 0 if there is none. For example, "00AB12CD34EF" gives 0 and
                // "00:AB:12:CD:34:EF" gives 3.
                string strSql = " select PATINDEX('%[^0-9A-Fa-f]%', @MacAddress)";
                SqlConnection conn = GetConnection();
                SqlCommand cmd = new SqlCommand(strSql, conn);
                cmd.Parameters.AddWithValue("@MacAddress", objClsCheckLegacyWIFI.MacAddress);
                conn.Open();
                // The connection here is opened and closed around one scalar query; an exception
                // from Open or the query leaves this method and is caught by
                // checkEligibilityStatus.
                nonHexPosition = (int)cmd.ExecuteScalar();
                conn.Close();
                // A MAC address passes only if it is all hex and exactly 12 characters long, with
                // no separators.
                if (nonHexPosition > 0)
                {
                    //MAC contains a non-hex character
                    strInputValidation = "Your MAC address requires 12 characters, alpha and numeric.";
                }
                else if (objClsCheckLegacyWIFI.MacAddress.Length != 12)
                {
                    strInputValidation = "Your MAC address requires 12 characters, alpha and numeric.";
                }
            }
            else if (objClsCheckLegacyWIFI.PhoneNumber != "")
            {
                // "^\d+$" needs at least one digit, so an empty ZipCodePhone already fails this
                // test and gets the same message as a malformed one.
                if (ValidatePhoneNumber(objClsCheckLegacyWIFI.PhoneNumber) == false || !Regex.IsMatch(objClsCheckLegacyWIFI.ZipCodePhone, "^\\d+$"))
                {
                    strInputValidation = "A 10 digit phone number and 5 digit zipcode are required.";
                }
                else if (objClsCheckLegacyWIFI.ZipCodePhone == "")
                {
                    strInputValidation = "A 10 digit phone number and 5 digit zipcode are required.";
                }
                else if (objClsCheckLegacyWIFI.ZipCodePhone.Length != 5)
                {
                    strInputValidation = "A 10 digit phone number and 5 digit zipcode are required.";
                }
            }
            else if (objClsCheckLegacyWIFI.ZipCodePhone != "")
            {
                // Reached when the phone number is empty but its zip is not. ValidatePhoneNumber
                // rejects "", so this branch always returns the phone and zip message.
                if (ValidatePhoneNumber(objClsCheckLegacyWIFI.PhoneNumber) == false || !Regex.IsMatch(objClsCheckLegacyWIFI.ZipCodePhone, "^\\d+$"))
                {
                    strInputValidation = "A 10 digit phone number and 5 digit zipcode are required.";
                }
                else if (objClsCheckLegacyWIFI.ZipCodePhone.Length != 5)
                {
                    strInputValidation = "A 10 digit phone number and 5 digit zipcode are required.";
                }
                else if (objClsCheckLegacyWIFI.PhoneNumber == "")
                {
                    strInputValidation = "A 10 digit phone number and 5 digit zipcode are required.";
                }
            }
            else if (objClsCheckLegacyWIFI.AccountNumber != "")
            {
                // The account rules are all digits and exactly 16 characters, paired with a zip of
                // all digits and exactly 5 characters.
                if (!Regex.IsMatch(objClsCheckLegacyWIFI.AccountNumber, "^\\d+$") || !Regex.IsMatch(objClsCheckLegacyWIFI.ZipCodeAccount, "^\\d+$"))
                {
                    strInputValidation = "A 16 digit account number and 5 digit Zipcode are required.";
                }
                else if (objClsCheckLegacyWIFI.AccountNumber.Length != 16)
                {
                    strInputValidation = "A 16 digit account number and 5 digit Zipcode are required.";
                }
                else if (objClsCheckLegacyWIFI.ZipCodeAccount == "")
                {
                    strInputValidation = "A 16 digit account number and 5 digit Zipcode are required.";
                }
                else if (objClsCheckLegacyWIFI.ZipCodeAccount.Length != 5)
                {
                    strInputValidation = "A 16 digit account number and 5 digit Zipcode are required.";
                }
            }
            else if (objClsCheckLegacyWIFI.ZipCodeAccount != "")
            {
                // Reached when the account number is empty but its zip is not. The digit test on
                // an empty account fails, so this branch always returns the account message.
                if (!Regex.IsMatch(objClsCheckLegacyWIFI.AccountNumber, "^\\d+$") || !Regex.IsMatch(objClsCheckLegacyWIFI.ZipCodeAccount, "^\\d+$"))
                {
                    strInputValidation = "A 16 digit account number and 5 digit Zipcode are required.";
                }
                else if (objClsCheckLegacyWIFI.ZipCodePhone.Length != 5)
                {
                    strInputValidation = "A 16 digit account number and 5 digit Zipcode are required.";
                }
                else if (objClsCheckLegacyWIFI.AccountNumber == "")
                {
                    strInputValidation = "A 16 digit account number and 5 digit Zipcode are required.";
                }
                else if (objClsCheckLegacyWIFI.ZipCodeAccount == "")
                {
                    strInputValidation = "A 16 digit account number and 5 digit Zipcode are required.";
                }
            }
            return strInputValidation;
        }

        /// <summary>
        /// This function is used to get the eligibilty for the MAC ADRESS search
        /// </summary>
        /// <param name="objClsCheckLegacyWIFI">Subscriber Details</param>
        /// <returns>Eligibilty status</returns>
        private string GetEligibilityStatussMAC(ClsCheckLegacyWIFI objClsCheckLegacyWIFI)
        {
            // Runs the MAC stored procedure and maps its scalar result to a message: a value above
            // zero means an update is scheduled, zero or less means none is needed.
            int eligibilityStatus = 0;
            string strEligibilityDESCStatus = string.Empty;

            SqlConnection con = GetConnection();

            try
            {
                SqlCommand sqlCmd = new SqlCommand();
                sqlCmd.CommandText = "PROC_GET_UPDATE_FIRMWARE_MACADDR";
                sqlCmd.CommandType = CommandType.StoredProcedure;
                sqlCmd.Connection = con;
                // The value has already passed the hex and 12-character checks, so Trim and the
                // quote doubling leave it unchanged.
                sqlCmd.Parameters.AddWithValue("@MAC_ADDR", objClsCheckLegacyWIFI.MacAddress.Trim().Replace("'", "''"));

                con.Open();
                // ExecuteScalar returns the first column of the first row. If the procedure
                // returns no rows it gives null, the int cast throws, and the catch below turns
                // that into the returned text.
                eligibilityStatus = (int)sqlCmd.ExecuteScalar();
                con.Close();

                // Any positive count is treated the same; the exact number has no effect on the
                // message.
                if (eligibilityStatus > 0)
                {
                    strEligibilityDESCStatus = "Great news, you will be automatically updated in 7-14 days! NOTE: If you powered-off your cable when you started your self-service you have reverted back to your previous configuration.  You will receive the upgraded service.";
                }
                else
                {
                    strEligibilityDESCStatus = "Your device does not require an update at this time.";
                }
            }
            catch (Exception exception)
            {

                // Errors are returned as the exception message followed by its Source, so the
                // caller cannot tell them apart from a normal message by type.
                strEligibilityDESCStatus = exception.Message + exception.Source;
            }
            finally
            {
                // Closes the connection when an exception was thrown after Open and before the
                // Close in the try block.
                if (con.State.Equals(ConnectionState.Open))
                    con.Close();
            }

            return strEligibilityDESCStatus;

        }

        /// <summary>
        /// This function is used to get the eligibilty for the ZIPCODE and ACCOUNT NUM search
        /// </summary>
        /// <param name="objClsCheckLegacyWIFI">Subscriber Details</param>
        /// <returns>Eligibilty status</returns>
        private string GetEligibilityStatussZIPAcc(ClsCheckLegacyWIFI objClsCheckLegacyWIFI)
        {
            // Same flow as the MAC lookup, but the stored procedure is keyed on the 16-digit
            // account number and its zip code.
            int eligibilityStatus = 0;
            string strEligibilityDESCStatus = string.Empty;
            SqlConnection con = GetConnection();

            try
            {
                SqlCommand sqlCmd = new SqlCommand();
                sqlCmd.CommandText = "PROC_GET_UPDATE_FIRMWARE_ACC_ZIP";
                sqlCmd.CommandType = CommandType.StoredProcedure;
                sqlCmd.Connection = con;
                // The account and zip values have passed the digit checks, so Trim and the quote
                // doubling do not alter them.
                sqlCmd.Parameters.AddWithValue("@ACCOUNT_NUM", objClsCheckLegacyWIFI.AccountNumber.Trim().Replace("'", "''"));
                sqlCmd.Parameters.AddWithValue("@ZIPCODE", objClsCheckLegacyWIFI.ZipCodeAccount.Trim().Replace("'", "''"));


                con.Open();
                eligibilityStatus = (int)sqlCmd.ExecuteScalar();
                con.Close();

                if (eligibilityStatus > 0)
                {
                    strEligibilityDESCStatus = "Great news, you will be automatically updated in 7-14 days! NOTE: If you powered-off your cable when you started your self-service you have reverted back to your previous configuration.  You will receive the upgraded service.";
                }
                else
                {
                    strEligibilityDESCStatus = "Your device does not require an update at this time.";
                }
            }
            catch (Exception exception)
            {

                strEligibilityDESCStatus = exception.Message + exception.Source;
            }
            finally
            {
                if (con.State.Equals(ConnectionState.Open))
                    con.Close();
            }

            return strEligibilityDESCStatus;

        }

        /// <summary>
        /// This function is used to get the eligibilty for the ZIPCODE and PHONE NUM search
        /// </summary>
        /// <param name="objClsCheckLegacyWIFI">Subscriber Details</param>
        /// <returns>Eligibilty status</returns>
        private string GetEligibilityStatussZipPhone(ClsCheckLegacyWIFI objClsCheckLegacyWIFI)
        {
            // Same flow as the MAC lookup, but the stored procedure is keyed on the zip code and
            // the phone number.
            int eligibilityStatus = 0;
            string strEligibilityDESCStatus = string.Empty;

            SqlConnection con = GetConnection();

            try
            {
                SqlCommand sqlCmd = new SqlCommand();
                sqlCmd.CommandText = "PROC_GET_UPDATE_FIRMWARE_ZIP_PHONE";
                sqlCmd.CommandType = CommandType.StoredProcedure;
                sqlCmd.Connection = con;
                sqlCmd.Parameters.AddWithValue("@ZIPCODE", objClsCheckLegacyWIFI.ZipCodePhone.Trim().Replace("'", "''"));
                // Dashes are removed so the procedure always receives bare digits; for example,
                // "555-123-4567" and "5551234567" both become "5551234567".
                sqlCmd.Parameters.AddWithValue("@PHONE_NUM", objClsCheckLegacyWIFI.PhoneNumber.Trim().Replace("'", "''").Replace("-", ""));

                con.Open();
                eligibilityStatus = (int)sqlCmd.ExecuteScalar();
                con.Close();

                if (eligibilityStatus > 0)
                {
                    strEligibilityDESCStatus = "Great news, you will be automatically updated in 7-14 days! NOTE: If you powered-off your cable when you started your self-service you have reverted back to your previous configuration.  You will receive the upgraded service.";
                }
                else
                {
                    strEligibilityDESCStatus = "Your device does not require an update at this time.";
                }
            }
            catch (Exception exception)
            {

                strEligibilityDESCStatus = exception.Message + exception.Source;
            }
            finally
            {
                if (con.State.Equals(ConnectionState.Open))
                    con.Close();
            }

            return strEligibilityDESCStatus;

        }

        /// <summary>
        /// This method is used to validate the phone number with regex expr "^[0-9][0-9]{2}[-]?[0-9]{3}[-]?[0-9]{4}$"
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <returns></returns>
        public static bool ValidatePhoneNumber(string phoneNumber)
        {
            // Accepts 10 digits in groups of 3, 3 and 4, each optionally separated by a single
            // dash. "555-123-4567", "555123-4567" and "5551234567" match; "555 123 4567" and
            // "+15551234567" do not.
            var regex = new Regex("^[0-9][0-9]{2}[-]?[0-9]{3}[-]?[0-9]{4}$");
            return regex.IsMatch(phoneNumber);
        }

              
       
        /// <summary>
        /// This function is used to return a connection to the database
        /// </summary>
        /// <returns></returns>
        private SqlConnection GetConnection()
        {
            // Reads the connection string from the PORTALDB_CONNECTION environment variable and
            // uses the built-in string only when it is unset. Each call returns a new unopened
            // connection that the caller opens and closes.
            string strConnectionstring = Environment.GetEnvironmentVariable("PORTALDB_CONNECTION") ?? "Server=dbserver.example;Database=PortalDb;user id=<db-user>;password=<db-password>;";
            SqlConnection con = new SqlConnection(strConnectionstring);

            return con;
        }
    }

    /// <summary>
    /// Contract implemented by ClsCheckLegacyWIFI, exposing only the eligibility check.
    /// </summary>
    interface ICheckLegacyWIFI
    {
        /// <summary>
        /// Takes the populated subscriber details and returns the message text described for the
        /// implementing class.
        /// </summary>
        string checkEligibilityStatus(ClsCheckLegacyWIFI obj);
    }
}
