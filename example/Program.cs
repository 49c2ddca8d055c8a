using System;
using System.Linq;
using CheckFirmwareUpgradeEligibility;

/// <summary>
/// Does the web page's part: fills the five fields from arguments written Name=value,
/// an empty text box for each one not given, and prints the eligibility status
/// </summary>
string GetField(string strName)
{
    // The name is matched together with its "=", so a field name that begins another is not taken,
    // and a repeated argument gives its first value.
    string strArgument = args.FirstOrDefault(a => a.StartsWith(strName + "="));
    return strArgument == null ? "" : strArgument.Substring(strName.Length + 1);
}

ClsCheckLegacyWIFI objClsCheckLegacyWIFI = new ClsCheckLegacyWIFI();
objClsCheckLegacyWIFI.AccountNumber = GetField("AccountNumber");
objClsCheckLegacyWIFI.MacAddress = GetField("MacAddress");
objClsCheckLegacyWIFI.PhoneNumber = GetField("PhoneNumber");
objClsCheckLegacyWIFI.ZipCodePhone = GetField("ZipCodePhone");
objClsCheckLegacyWIFI.ZipCodeAccount = GetField("ZipCodeAccount");
Console.WriteLine(objClsCheckLegacyWIFI.checkEligibilityStatus(objClsCheckLegacyWIFI));
