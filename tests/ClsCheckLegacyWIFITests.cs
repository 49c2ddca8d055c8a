/*
 * Drives ClsCheckLegacyWIFI as the page does: five properties set, then checkEligibilityStatus
 * called with the object itself. The form tests expect the validation messages without a database.
 * The look-up tests share one SqlServerStandIn, which xUnit builds once before that class's tests
 * and disposes after them. Its constructor sets PORTALDB_CONNECTION before any look-up test runs.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CheckFirmwareUpgradeEligibility.Tests
{
    /// <summary>
    /// Checks the eligibility as the page does: the five fields filled, "" for each empty text box
    /// </summary>
    public static class Page
    {
        public static string Check(string strMacAddress, string strPhoneNumber, string strZipCodePhone, string strAccountNumber, string strZipCodeAccount)
        {
            // Each call builds a fresh object, so no field carries over between cases.
            ClsCheckLegacyWIFI objClsCheckLegacyWIFI = new ClsCheckLegacyWIFI();
            objClsCheckLegacyWIFI.MacAddress = strMacAddress;
            objClsCheckLegacyWIFI.PhoneNumber = strPhoneNumber;
            objClsCheckLegacyWIFI.ZipCodePhone = strZipCodePhone;
            objClsCheckLegacyWIFI.AccountNumber = strAccountNumber;
            objClsCheckLegacyWIFI.ZipCodeAccount = strZipCodeAccount;
            return objClsCheckLegacyWIFI.checkEligibilityStatus(objClsCheckLegacyWIFI);
        }
    }

    public class FormValidationTests
    {
        /// <summary>
        /// The cases are, in order: every field empty, a phone number of nine digits, a zipcode of
        /// four digits, and an account number of fifteen digits.
        /// </summary>
        [Theory]
        [InlineData("", "", "", "", "", "Form is missing required component, check your entries and try again.")]
        [InlineData("", "303-555-014", "80202", "", "", "A 10 digit phone number and 5 digit zipcode are required.")]
        [InlineData("", "303-555-0142", "8020", "", "", "A 10 digit phone number and 5 digit zipcode are required.")]
        [InlineData("", "", "", "815510001000123", "30301", "A 16 digit account number and 5 digit Zipcode are required.")]
        public void InvalidFormGivesItsMessage(string strMacAddress, string strPhoneNumber, string strZipCodePhone, string strAccountNumber, string strZipCodeAccount, string strExpected)
        {
            Assert.Equal(strExpected, Page.Check(strMacAddress, strPhoneNumber, strZipCodePhone, strAccountNumber, strZipCodeAccount));
        }

        [Fact]
        public void ValidatePhoneNumberTakesTenDigitsWithOrWithoutDashes()
        {
            // Ten digits pass bare or in the 3-3-4 dashed form, while parentheses with a space, or
            // an eleventh digit, fail.
            Assert.True(ClsCheckLegacyWIFI.ValidatePhoneNumber("3035550142"));
            Assert.True(ClsCheckLegacyWIFI.ValidatePhoneNumber("303-555-0142"));
            Assert.False(ClsCheckLegacyWIFI.ValidatePhoneNumber("(303) 555-0142"));
            Assert.False(ClsCheckLegacyWIFI.ValidatePhoneNumber("303-555-01420"));
        }
    }

    /// <summary>
    /// Starts the SQL Server stand-in of stubs/SqlServer on a free port and points PORTALDB_CONNECTION at it
    /// </summary>
    public class SqlServerStandIn : IDisposable
    {
        private readonly Process _Process;

        public SqlServerStandIn()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int intPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _Process = Process.Start(new ProcessStartInfo("dotnet", "SqlServer.dll " + intPort) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true });
            _Process.StandardOutput.ReadLine(); // it is listening
            Environment.SetEnvironmentVariable("PORTALDB_CONNECTION", "Server=127.0.0.1," + intPort + ";Database=PortalDb;user id=portal;password=portal;");
        }

        public void Dispose()
        {
            _Process.Kill();
        }
    }

    public class LookUpTests : IClassFixture<SqlServerStandIn>
    {
        private const string strGreatNews = "Great news, you will be automatically updated in 7-14 days! NOTE: If you powered-off your cable when you started your self-service you have reverted back to your previous configuration.  You will receive the upgraded service.";

        [Theory]
        [InlineData("00a0c914c829", "", "", "", "", strGreatNews)]
        [InlineData("", "303-555-0142", "80202", "", "", strGreatNews)]
        [InlineData("", "", "", "8155100010005678", "30301", strGreatNews)]
        [InlineData("", "", "", "8155100010005678", "30302", "Your device does not require an update at this time.")]
        [InlineData("00A0C914C82G", "", "", "", "", "Your MAC address requires 12 characters, alpha and numeric.")]
        public void LookUpGivesTheDatabaseAnswer(string strMacAddress, string strPhoneNumber, string strZipCodePhone, string strAccountNumber, string strZipCodeAccount, string strExpected)
        {
            Assert.Equal(strExpected, Page.Check(strMacAddress, strPhoneNumber, strZipCodePhone, strAccountNumber, strZipCodeAccount));
        }
    }
}
