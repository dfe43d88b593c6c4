/*
 * Provides the two length-prefix encodings used by the RPC messages. LPack writes the length as
 * zero-padded decimal digits, and SPack writes it as one character whose code is the length.
 */
using System;
using System.Text;

namespace gov.va.med.VBECS.XWBRPCBroker
{
    internal class XubRpcUtils
    {
        public const int CountWidth = 3;

        public static string LPack(string str)
        {
            return LPack(str, CountWidth);
        }

        public static string LPack(string str, int nDigits)
        {
            if (str == null)
                throw new ArgumentException("no string data is provided");

            // An empty string packs as "000" whatever the value of nDigits.
            if (str == string.Empty)
                return "000";

            // With three digits, lengths up to 999 fit. "abc" packs as "003abc", while a
            // 1000-character string throws.
            if (str.Length.ToString().Length > nDigits)
                throw new Exception($"chars exceeds number of chars for output length {nDigits}");

            return str.Length.ToString().PadLeft(nDigits, '0') + str;
        }

        public static string SPack(string str)
        {
            if (str == null)
                throw new ArgumentException("no string data is provided");

            if (str.Length > 255)
                throw new ArgumentException("To generate message string must not exceed 255 chars");
            // Latin-1 maps each byte to the char with the same code, so the decoding below keeps
            // a length from 128 to 255.
            byte[] bytes = { Convert.ToByte(str.Length) };

            // For "XUS GET TOKEN" the prefix is the character with code 13, followed by the
            // 13-character name.
            return Encoding.GetEncoding("ISO-8859-1").GetString(bytes) + str;
        }
    }
}
