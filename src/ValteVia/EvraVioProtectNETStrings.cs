/*
 * Helpers for raw string and byte conversion, an XXTEA block cipher, hex formatting, and
 * identifiers built from the machine and the user. Each hardware query reads one WMI property and
 * falls back to the text None on any failure or blank result, so these methods never return null.
 * GetHardwareHashKey joins four of those answers and reduces them to a SHA-1 hex digest; the user,
 * broker, account and file hash methods run the same digest-to-hex loop on other input.
 * XXTEA.Encrypt and Decrypt work on 32-bit words and must be given the same key array and a
 * ciphertext of unchanged length.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Management;
using System.Security.Principal;

namespace ValteVia
{
    internal class StringExtensions
    {
        /// <summary>
        /// Null, empty or all-whitespace input counts as blank; Trim reduces whitespace-only text
        /// to empty.
        /// </summary>
        public static bool IsNullOrWhiteSpace(string value)
        {
            if (value == null) return true;
            return String.IsNullOrEmpty(value.Trim());
        }
        /// <summary>
        /// Copies the chars' in-memory code units, two bytes per char, with no encoding step; "ab"
        /// gives four bytes.
        /// </summary>
        public static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Reverses GetBytes. With an odd byte count, chars holds one byte too few for the copy, so
        /// BlockCopy throws.
        /// </summary>
        public static string GetString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length / sizeof(char)];
            Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }
    }

    /// <summary>
    /// Each round adds a Mix of neighbouring words to every word in turn; Decrypt subtracts the
    /// same Mix values in reverse order.
    /// </summary>
    internal class XXTEA
    {
        /// <summary>
        /// Each byte of the UTF-16 encoding becomes one element, so "ab" (61 00 62 00) yields
        /// {0x61, 0, 0x62, 0}. Mix reads only indices 0 to 3, so a key string needs at least two
        /// chars.
        /// </summary>
        public static uint[] GetKey(string key)
        {
            byte[] code = Encoding.Unicode.GetBytes(key);
            uint[] uintkey = new uint[code.Length];
            for (int i = 0; i < code.Length; i++)
            {
                uintkey[i] = (uint)(code[i]);
            }
            return uintkey;
        }
        public static uint Mix(uint z, uint y, uint sum, uint e, uint p, uint[] key)
        {
            // (p & 3) ^ e picks the key element, so the word position and the round's e value
            // together rotate through the four key words.
            return (uint)((((key[((p & 3) ^ e)] ^ z) + (y ^ sum)) ^ (((z << 4) ^ (y >> 3)) + ((z >> 5) ^ (y << 2)))));
        }
        public static byte[] Encrypt(uint[] key, string data)
        {

            return XXTEA.Encrypt(key, Encoding.Unicode.GetBytes(data));
        }
        public static byte[] Encrypt(uint[] key, byte[] data)
        {
            // Rounds the byte length up to whole words. For example, 6 bytes become two words; the
            // two missing bytes stay zero and are encrypted too, so the output is 8 bytes.
            uint[] buffer = new uint[(uint)Math.Ceiling((double)(data.Length * 0.25))]; //Needs to be divisible by 4
            Buffer.BlockCopy(data, 0, buffer, 0, data.Length);
            // Fewer words get more passes: 2 words give 52/2+6 = 32 rounds, 13 words give 10, and
            // 53 or more give 6. An empty input divides by zero here.
            uint rounds = (uint)(52 / buffer.Length) + 6;
            uint sum = 0;
            uint z = 0;
            uint y = 0;
            uint e = 0;
            uint p = 0;
            // z starts as the last word because the first word's update takes its left neighbour,
            // which wraps around to the end.
            z = buffer[buffer.Length - 1];
            do
            {
                sum += 0x9e3779b9;   //use rounds instead of number of loops because each iteration results in a function of the previous result
                // e takes bits 2 and 3 of sum, changing the key selection from round to round.
                e = ((sum >> 2) & 3);
                for (p = 0; p < buffer.Length - 1; p++)
                {
                    y = buffer[p + 1];
                    buffer[p] += Mix(z, y, sum, e, p, key);
                    z = buffer[p];
                }
                y = buffer[0];
                // The last word uses the first word as its right neighbour; after the loop, p
                // equals n-1.
                buffer[buffer.Length - 1] += Mix(z, y, sum, e, p, key);
                z = buffer[buffer.Length - 1];
            } while (--rounds > 0);

            byte[] bytes = new byte[buffer.Length * sizeof(uint)];
            Buffer.BlockCopy(buffer, 0, bytes, 0, bytes.Length);
            return bytes;
        }
        public static byte[] Decrypt(uint[] key, byte[] data)
        {
            uint[] buffer = new uint[(uint)Math.Ceiling((double)(data.Length * 0.25))]; //Needs to be divisible by 4
            Buffer.BlockCopy(data, 0, buffer, 0, data.Length);
            uint n = (uint)buffer.Length;
            uint rounds = (uint)(52 / n) + 6;
            // Decrypt starts from the sum that Encrypt ended with, which needs the same word count
            // n. The loop then runs once per round until sum returns to zero.
            uint sum = rounds * (uint)(0x9e3779b9);
            uint z = 0;
            uint y = buffer[0];
            uint e = 0;
            uint p = 0;
            do
            {
                e = ((sum >> 2) & 3);
                // Walks the words from last to first, undoing Encrypt's updates in the opposite
                // order; p is 0 after the loop for the first word's Mix.
                for (p = n - 1; p > 0; p--)
                {
                    z = buffer[p - 1];
                    buffer[p] -= Mix(z, y, sum, e, p, key);
                    y = buffer[p];
                }
                z = buffer[n - 1];
                buffer[0] -= Mix(z, y, sum, e, p, key);
                y = buffer[0];
                sum -= 0x9e3779b9;
            } while (sum != 0);
            // The output keeps the padded length, so zero bytes added by Encrypt stay at the end.
            byte[] bytes = new byte[buffer.Length * sizeof(uint)];
            Buffer.BlockCopy(buffer, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }

    /// <summary>
    /// Both methods return their argument unchanged.
    /// </summary>
    internal class SecureMethods
    {
        public static string StringToSecureString(string input)
        {
            return input;
        }
        public static string SecureStringToString(string input)
        {
            return input;
        }
    }

    internal class CALLATORInternalSecurityFunctions
    {
        /// <summary>
        /// Builds "0x" followed by two uppercase hex digits per byte. A nibble above 9 adds 55 to
        /// land on 'A' to 'F'; otherwise adding 48 lands on '0' to '9'. For 0x3C, the high nibble 3
        /// gives '3' and the low nibble 12 gives 'C', so {0x3C} becomes "0x3C"; an empty array
        /// gives "0x".
        /// </summary>
        public static string ByteArrayToHexString(byte[] ArrayToConvert)
        {
            char[] hexChars = new char[(ArrayToConvert.Length * 2) + 2];
            hexChars[0] = '0';
            hexChars[1] = 'x';

            int index;
            int b1;
            byte b2;
            int b3;
            int b4;

            for (index = 0; index < ArrayToConvert.Length; index++)
            {
                b2 = ((byte)(ArrayToConvert[index] >> 4));

                if (b2 > 9)
                {
                    b1 = (int)(b2 + 55);
                }
                else
                {
                    b1 = (int)(b2 + 48);
                }

                hexChars[2 + 2 * index] = (char)b1;
                b4 = ((byte)(ArrayToConvert[index] & 0XF));

                if (b4 > 9)
                {
                    b3 = (int)(b4 + 55);
                }
                else
                {
                    b3 = (int)(b4 + 48);
                }

                hexChars[3 + 2 * index] = (char)b3;
            }
            return new string(hexChars);
        }

        public static byte[] HexStringToByteArray(string HexString)
        {
            // The first two chars are dropped whatever they are, matching the "0x" that
            // ByteArrayToHexString writes. What remains must have an even length, because an odd
            // length makes the last Substring run past the end.
            HexString = HexString.Substring(2);

            int NumberChars = HexString.Length;

            byte[] bytes = new byte[NumberChars / 2];

            for (int i = 0; i < NumberChars; i += 2)
                bytes[i >> 1] = Convert.ToByte(HexString.Substring(i, 2), 16);

            return bytes;

        }

        public static string GetNewGUID()
        {
            Guid newGuid = System.Guid.NewGuid();
            // Uses the default hyphenated 36-character format.
            return (newGuid.ToString().Trim());
        }

        /// <summary>
        /// Returns only the domain part of the current user's SID. Any exception, including
        /// AccountDomainSid being null for a non-domain account, is traced, and the domain part of
        /// a fixed SID is returned instead.
        /// </summary>
        public static string GetSID()
        {
            try
            {
                WindowsIdentity current = WindowsIdentity.GetCurrent();
                if (current != null)
                    return current.User.AccountDomainSid.ToString().Trim();
                else
                    return ((SecurityIdentifier)new NTAccount(string.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName)).Translate(typeof(SecurityIdentifier))).AccountDomainSid.ToString().Trim();
            }
            catch (Exception Ex)
            {
                Trace.WriteLine(Ex.Message, "Non-Critical Error");
            }
            return new SecurityIdentifier("S-1-5-21-613-613-613-513").AccountDomainSid.ToString().Trim();
        }

        public static string GetWindowsSerialNumber()
        {
            try
            {
                string SQLStr = "SELECT SerialNumber FROM Win32_OperatingSystem";
                string strReturn = "None";

                // Takes the first instance whose SerialNumber property is present. A
                // whitespace-only value, no instances at all, or any exception returns None.
                foreach (ManagementObject obj in new ManagementObjectSearcher(SQLStr).Get())
                {
                    if (obj.Properties["SerialNumber"] != null)
                    {

                        strReturn = ((string)obj.Properties["SerialNumber"].Value).Trim();
                        break;
                    }
                }

                if (StringExtensions.IsNullOrWhiteSpace(strReturn) == true)
                {
                    return "None";
                }
                else
                {
                    return strReturn;
                }
            }
            catch (Exception Ex)
            {
                Trace.WriteLine(Ex.Message, "Non-Critical Error");
            }
            return "None";
        }

        public static string GetMotherBoardSerialNumber()
        {
            try
            {
                string SQLStr = "SELECT SerialNumber FROM Win32_BaseBoard";
                string strReturn = "None";

                // Same first-match pattern as GetWindowsSerialNumber, over the board class.
                foreach (ManagementObject obj in new ManagementObjectSearcher(SQLStr).Get())
                {
                    if (obj.Properties["SerialNumber"] != null)
                    {
                        strReturn = ((string)obj.Properties["SerialNumber"].Value).Trim();
                        break;
                    }
                }

                if (StringExtensions.IsNullOrWhiteSpace(strReturn) == true)
                {
                    return "None";
                }
                else
                {
                    return strReturn;
                }
            }
            catch (Exception Ex)
            {
                Trace.WriteLine(Ex.Message, "Non-Critical Error");
            }
            return "None";
        }

        public static string GetBIOSSerialNumber()
        {
            try
            {
                string SQLStr = "SELECT SerialNumber FROM Win32_BIOS";
                string strReturn = "None";

                // Same first-match pattern as GetWindowsSerialNumber, over the BIOS class.
                foreach (ManagementObject obj in new ManagementObjectSearcher(SQLStr).Get())
                {
                    if (obj.Properties["SerialNumber"] != null)
                    {
                        strReturn = ((string)obj.Properties["SerialNumber"].Value).Trim();
                        break;
                    }
                }

                if (StringExtensions.IsNullOrWhiteSpace(strReturn) == true)
                {
                    return "None";
                }
                else
                {
                    return strReturn;
                }
            }
            catch (Exception Ex)
            {
                Trace.WriteLine(Ex.Message, "Non-Critical Error");
            }
            return "None";
        }

        public static string GetCPUSerialNumber()
        {
            try
            {
                string SQLStr = "SELECT ProcessorId FROM Win32_Processor";
                string strReturn = "None";

                // Same pattern, reading ProcessorId from the first processor instance.
                foreach (ManagementObject obj in new ManagementObjectSearcher(SQLStr).Get())
                {
                    if (obj.Properties["ProcessorId"] != null)
                    {
                        strReturn = ((string)obj.Properties["ProcessorId"].Value).Trim();
                        break;
                    }
                }

                if (StringExtensions.IsNullOrWhiteSpace(strReturn) == true)
                {
                    return "None";
                }
                else
                {
                    return strReturn;
                }
            }
            catch (Exception Ex)
            {
                Trace.WriteLine(Ex.Message, "Non-Critical Error");
            }
            return "None";
        }

        public static string GetMACAddress()
        {
            try
            {
                string SQLStr = "SELECT MACAddress FROM Win32_NetworkAdapter";
                string strReturn = "None";

                // Same pattern, reading MACAddress from the first adapter instance returned.
                foreach (ManagementObject obj in new ManagementObjectSearcher(SQLStr).Get())
                {
                    if (obj.Properties["MACAddress"] != null)
                    {
                        strReturn = ((string)obj.Properties["MACAddress"].Value).Trim();
                        break;
                    }
                }

                if (StringExtensions.IsNullOrWhiteSpace(strReturn) == true)
                {
                    return "None";
                }
                else
                {
                    return strReturn;
                }
            }
            catch (Exception Ex)
            {
                Trace.WriteLine(Ex.Message, "Non-Critical Error");
            }
            return "None";
        }

        public static string GetHardwareHashKey()
        {
            // Order matters: board, BIOS, CPU and MAC, each of which may be None.
            return GetHardwareHashKey(GetMotherBoardSerialNumber(), GetBIOSSerialNumber(), GetCPUSerialNumber(), GetMACAddress());
        }

        public static string GetHardwareHashKey(string BoardID, string BIOSID, string CPUID, string MACID)
        {
            // Joins the parts with no separator, so a BoardID of "AB" with a BIOSID of "C" hashes
            // the same as "A" with "BC".
            string SuperKey = BoardID + BIOSID + CPUID + MACID;
            byte[] plainTextBytes = Encoding.Unicode.GetBytes(SuperKey);
            byte[] hashBytes1 = new SHA1CryptoServiceProvider().ComputeHash(plainTextBytes);
            string SuperHashKey = string.Empty;
            // SHA-1 gives 20 bytes, and X2 turns each into two uppercase hex chars, for 40 chars
            // in total.
            for (int i = 0; i < hashBytes1.Length; i++)
            {
                byte hashByte = hashBytes1[i];
                SuperHashKey += hashByte.ToString("X2"); // hex format
            }
            return SuperHashKey;

        }

        public static string GetUserHashKey(string UserName, string PassWord , string OtherString)
        {
            // A blank OtherString is replaced by None, so it hashes the same as the literal text
            // None.
            if (StringExtensions.IsNullOrWhiteSpace(OtherString) == true)
            {
                OtherString = "None";
            }
            string SuperKey = UserName + PassWord + OtherString;
            byte[] plainTextBytes = Encoding.Unicode.GetBytes(SuperKey);
            byte[] hashBytes1 = new SHA1CryptoServiceProvider().ComputeHash(plainTextBytes);
            string SuperHashKey = string.Empty;
            for (int i = 0; i < hashBytes1.Length; i++)
            {
                byte hashByte = hashBytes1[i];
                SuperHashKey += hashByte.ToString("X2"); // hex format
            }
            return SuperHashKey;

        }
        /// <summary>
        /// Same SHA-1-to-hex steps as GetHardwareHashKey, applied to the name alone.
        /// </summary>
        public static string GetBrokerHashKey(string BrokerName)
        {
            byte[] plainTextBytes = Encoding.Unicode.GetBytes(BrokerName);
            byte[] hashBytes1 = new SHA1CryptoServiceProvider().ComputeHash(plainTextBytes);
            string SuperHashKey = string.Empty;
            for (int i = 0; i < hashBytes1.Length; i++)
            {
                byte hashByte = hashBytes1[i];
                SuperHashKey += hashByte.ToString("X2"); // hex format
            }
            return SuperHashKey;

        }

        /// <summary>
        /// Same SHA-1-to-hex steps, applied to the account number alone.
        /// </summary>
        public static string GetAccountHashKey(string AccountNumber)
        {

            byte[] plainTextBytes = Encoding.Unicode.GetBytes(AccountNumber);
            byte[] hashBytes1 = new SHA1CryptoServiceProvider().ComputeHash(plainTextBytes);
            string SuperHashKey = string.Empty;
            for (int i = 0; i < hashBytes1.Length; i++)
            {
                byte hashByte = hashBytes1[i];
                SuperHashKey += hashByte.ToString("X2"); // hex format
            }
            return SuperHashKey;

        }

        public static string GetFileHash(string filepath)
        {
            // Checks existence first, so a missing path throws FileNotFoundException with the path
            // in its message; the whole file is then read into memory before hashing.
            if (!File.Exists(filepath))
            {
                throw new FileNotFoundException("File Not Found: " + filepath);
            }
            byte[] plainTextBytes = File.ReadAllBytes(filepath);
            byte[] hashBytes1 = new SHA1CryptoServiceProvider().ComputeHash(plainTextBytes);
            string SuperHashKey = string.Empty;
            for (int i = 0; i < hashBytes1.Length; i++)
            {
                byte hashByte = hashBytes1[i];
                SuperHashKey += hashByte.ToString("X2"); // hex format
            }
            return SuperHashKey;

        }
    }
}
