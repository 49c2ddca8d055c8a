// A stand-in for SQL Server, not SQL Server: it speaks only the part of TDS 7.4 that System.Data.SqlClient
// uses for ClsCheckLegacyWIFI (PRELOGIN without encryption, LOGIN7 and RPC) and computes each answer:
// the MAC check's PATINDEX, and the three procedures of src/PortalDb.sql over the rows of LEGACY_WIFI_DEVICE.csv.
// Usage: dotnet run --project stubs/SqlServer -- PORT (it listens on 127.0.0.1 at PORT)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

string[] strLines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "LEGACY_WIFI_DEVICE.csv"));
string[] strColumns = strLines[0].Split(',');
List<string[]> lstRows = strLines.Skip(1).Where(l => l.Trim() != "").Select(l => l.Split(',')).ToList();
string[] strProcedures = { "PROC_GET_UPDATE_FIRMWARE_MACADDR", "PROC_GET_UPDATE_FIRMWARE_ACC_ZIP", "PROC_GET_UPDATE_FIRMWARE_ZIP_PHONE" };
byte[] bytCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)).Start();
}

/// <summary>
/// This function answers one connection's messages until the client closes it
/// </summary>
void Serve(TcpClient client)
{
    using (client)
    {
        NetworkStream stream = client.GetStream();
        try
        {
            while (true)
            {
                byte[] bytHeader = new byte[8];
                MemoryStream msMessage = new MemoryStream();
                do
                {
                    stream.ReadExactly(bytHeader);
                    byte[] bytData = new byte[(bytHeader[2] << 8 | bytHeader[3]) - 8];
                    stream.ReadExactly(bytData);
                    msMessage.Write(bytData);
                } while ((bytHeader[1] & 0x01) == 0); // until the end of the message

                MemoryStream msResponse = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(msResponse);
                if (bytHeader[0] == 0x12) // PRELOGIN: VERSION 16.0.2000, ENCRYPTION 2 (not supported)
                {
                    writer.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 16, 0, 0x07, 0xD0, 0, 0, 2 });
                }
                else if (bytHeader[0] == 0x10) // LOGIN7: any login is taken
                {
                    Token(writer, 0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(bytCollation); w.Write((byte)0); }); // ENVCHANGE collation
                    Token(writer, 0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, "SqlServer stand-in"); w.Write(new byte[] { 16, 0, 0x07, 0xD0 }); }); // LOGINACK
                    Done(writer, 0xFD, 0, 0);
                }
                else if (bytHeader[0] == 0x03) // RPC
                {
                    Rpc(msMessage.ToArray(), writer);
                }
                else
                {
                    // Any other message type, a SQL batch among them, ends the connection here,
                    // whereas SQL Server would answer it.
                    return;
                }

                byte[] bytResponse = msResponse.ToArray();
                int intLength = bytResponse.Length + 8;
                stream.Write(new byte[] { 0x04, 0x01, (byte)(intLength >> 8), (byte)intLength, 0, 0, 1, 0 });
                stream.Write(bytResponse);
            }
        }
        catch (IOException) // the client closed the connection (EndOfStreamException is one)
        {
        }
    }
}

/// <summary>
/// This function answers an RPC request: sp_executesql of the PATINDEX check, or one of the three procedures
/// </summary>
void Rpc(byte[] bytMessage, BinaryWriter writer)
{
    BinaryReader reader = new BinaryReader(new MemoryStream(bytMessage));
    reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
    ushort intNameLength = reader.ReadUInt16();
    string strName = intNameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : ReadUnicode(reader, intNameLength);
    reader.ReadUInt16(); // option flags

    List<KeyValuePair<string, string>> lstParameters = new List<KeyValuePair<string, string>>();
    while (reader.BaseStream.Position < bytMessage.Length)
    {
        string strParameter = ReadUnicode(reader, reader.ReadByte());
        reader.ReadByte(); // status flags
        if (reader.ReadByte() != 0xE7)
        {
            throw new IOException("Only NVARCHAR parameters are served.");
        }
        reader.ReadBytes(7); // max length, collation
        ushort intLength = reader.ReadUInt16();
        lstParameters.Add(new KeyValuePair<string, string>(strParameter, intLength == 0xFFFF ? null : ReadUnicode(reader, intLength / 2)));
    }

    int? intResult = null;
    if (strName == "sp_executesql")
    {
        strName = lstParameters[0].Value;
        Match match = Regex.Match(strName, @"^\s*select\s+PATINDEX\s*\(\s*'((?:[^']|'')*)'\s*,\s*(@\w+)\s*\)\s*$", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            intResult = PatIndex(match.Groups[1].Value.Replace("''", "'"), lstParameters.First(p => p.Key == match.Groups[2].Value).Value);
        }
    }
    else if (strProcedures.Contains(strName, StringComparer.OrdinalIgnoreCase))
    {
        intResult = lstRows.Count(row => lstParameters.All(p => string.Equals(row[Array.IndexOf(strColumns, p.Key.TrimStart('@'))], p.Value, StringComparison.OrdinalIgnoreCase)));
    }

    // Any sp_executesql text other than the PATINDEX select, and any procedure other than the
    // three, gets error 2812 here, whereas SQL Server would run a valid statement or an existing
    // procedure.
    if (intResult == null)
    {
        Token(writer, 0xAA, w => // ERROR 2812, class 16
        {
            w.Write(2812); w.Write((byte)62); w.Write((byte)16);
            string strMessage = "Could not find stored procedure '" + strName + "'.";
            w.Write((ushort)strMessage.Length); w.Write(Encoding.Unicode.GetBytes(strMessage));
            BVarChar(w, "SqlServer stand-in"); BVarChar(w, ""); w.Write(1);
        });
        Done(writer, 0xFE, 0x02, 0);
        return;
    }
    writer.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 0, 0, 0x38, 0 }); // COLMETADATA: one INT column, no name
    writer.Write((byte)0xD1); // ROW
    writer.Write(intResult.Value);
    Done(writer, 0xFE, 0x10, 1);
}

/// <summary>
/// This function returns the 1-based position of the LIKE pattern's first match in the value, 0 when there is none
/// </summary>
static int PatIndex(string strPattern, string strValue)
{
    string strLike = strPattern.TrimStart('%');
    StringBuilder sbRegex = new StringBuilder(strLike.Length == strPattern.Length ? "\\A" : "");
    for (int i = 0; i < strLike.Length; i++)
    {
        int intSetEnd = strLike.IndexOf(']', i);
        if (strLike[i] == '%')
        {
            sbRegex.Append(".*");
        }
        else if (strLike[i] == '_')
        {
            sbRegex.Append('.');
        }
        else if (strLike[i] == '[' && intSetEnd > i)
        {
            sbRegex.Append(strLike, i, intSetEnd - i + 1);
            i = intSetEnd;
        }
        else
        {
            sbRegex.Append(Regex.Escape(strLike[i].ToString()));
        }
    }
    Match match = Regex.Match(strValue, sbRegex + "\\z", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    return match.Success ? match.Index + 1 : 0;
}

static string ReadUnicode(BinaryReader reader, int intChars)
{
    return Encoding.Unicode.GetString(reader.ReadBytes(intChars * 2));
}

static void BVarChar(BinaryWriter writer, string strValue)
{
    writer.Write((byte)strValue.Length);
    writer.Write(Encoding.Unicode.GetBytes(strValue));
}

static void Token(BinaryWriter writer, byte bytToken, Action<BinaryWriter> body)
{
    MemoryStream msBody = new MemoryStream();
    body(new BinaryWriter(msBody));
    writer.Write(bytToken);
    writer.Write((ushort)msBody.Length);
    writer.Write(msBody.ToArray());
}

static void Done(BinaryWriter writer, byte bytToken, ushort intStatus, long intRowCount)
{
    writer.Write(bytToken);
    writer.Write(intStatus);
    writer.Write((ushort)0);
    writer.Write(intRowCount);
}
