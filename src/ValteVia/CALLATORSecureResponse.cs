/*
 * Holds a three-part reply (code, message and key) decoded from text received from a secure
 * server. DecodeResponse drops the first and last characters of the text and parses the
 * comma-separated numbers between them into bytes. It decrypts those bytes with XXTEA using a key
 * built by XXTEA.GetKey, reads the result as UTF-16 and loads it as XML. Elements named
 * ResponseCode, ResponseMessage and ResponseKey fill the matching fields, and the Ex subclass also
 * reads ResponseData into a byte array. Any failure sets code "98" with a fixed message and key.
 */
#region Using Directives

using System;
using System.Data;
using System.Xml;

#endregion

namespace ValteVia
{
    internal class CALLATORSecureResponse
    {
        public string ResponseCode;
        public string ResponseMessage;
        public string ResponseKey;
        public override string ToString()
        {
            return (ResponseCode + ", " + ResponseMessage + ", " + ResponseKey);
        }
        /// <summary>
        /// Only fields named in the XML are overwritten. Any that are missing keep their earlier
        /// values, such as the constructor defaults.
        /// </summary>
        public virtual void DecodeResponse(string key, string fromsecureserver)
        {
            try
            {
                // Pickout the data buffer from string
                string temp = fromsecureserver.Substring(1,fromsecureserver.Length - 2);
                // For the text "x1,2,3x" the Substring above leaves "1,2,3", which gives the three
                // bytes 1, 2 and 3. A value outside 0–255, a non-number, text shorter than two
                // characters or a null argument throws into the catch.
                string[] outs = temp.Split(',');
                byte[] inbuff = new byte[outs.Length];
                for (int i = 0; i < outs.Length; i++)
                     inbuff[i] = Byte.Parse(outs[i]);
                
                byte [] outbuff = XXTEA.Decrypt(XXTEA.GetKey(key), inbuff);
                // Encoding.Unicode reads the decrypted bytes as UTF-16 little-endian, two bytes
                // per character.
                string input = System.Text.Encoding.Unicode.GetString(outbuff);

                XmlDocument file = new XmlDocument();
                // With no resolver set, LoadXml does not fetch external DTDs or entities.
                file.XmlResolver = null;
		        // Removes spaces, tabs, line breaks and null characters from both ends; null
		        // characters and anything before the XML declaration would otherwise make LoadXml
		        // throw.
		        input = input.Trim(new char[] { ' ', '\n', '\t', '\r', '\0' });
		        file.LoadXml(input);
                    // Looks only one level below each top-level node, so the fields must be direct
                    // children of the root element. If a name repeats, the later element
                    // overwrites the earlier one.
                    foreach (XmlNode node in file)
                        foreach (XmlNode snode in node)
                        {
                            if (snode.Name == "ResponseCode") { string ss = snode.InnerText; ResponseCode = ss; }
                            if (snode.Name == "ResponseMessage") { string ss = snode.InnerText; ResponseMessage = ss; }
                            if (snode.Name == "ResponseKey") { string ss = snode.InnerText; ResponseKey = ss; }
                       }

            }
            catch (Exception e)
            {
                // Exceptions from the try block do not leave the method. The message goes to Trace
                // output, and the fields get fixed error values in place of whatever was decoded.
                System.Diagnostics.Trace.WriteLine("Decoding Error: " + e.Message );
                string code = "98";
                ResponseCode = code;
                string mes = "Coding/Decoding Transmission Error";
                ResponseMessage = mes;
                string respkey = "{00000000-0000-0000-0000-000000000000}";
                ResponseKey = respkey;
                
            }
        }
        /// <summary>
        /// Values that callers see until DecodeResponse succeeds.
        /// </summary>
        public CALLATORSecureResponse()
        {
            ResponseCode = "-1";
            ResponseMessage = "Security Unitializaed Error";
            ResponseKey = "{0}";
        }
    }

    /// <summary>
    /// Adds ResponseData, which stays null unless the decoded XML contains a ResponseData element.
    /// </summary>
    internal class CALLATORSecureResponseEx : CALLATORSecureResponse
    {
        public byte [] ResponseData;
        public override void DecodeResponse(string key, string fromsecureserver)
        {
            try
            {
                // Pickout the data buffer from string
                string temp = fromsecureserver.Substring(1, fromsecureserver.Length - 2);
                string[] outs = temp.Split(',');
                byte[] inbuff = new byte[outs.Length];
                for (int i = 0; i < outs.Length; i++)
                    inbuff[i] = Byte.Parse(outs[i]);

                byte[] outbuff = XXTEA.Decrypt(XXTEA.GetKey(key), inbuff);
                string input = System.Text.Encoding.Unicode.GetString(outbuff);

                XmlDocument file = new XmlDocument();
                file.XmlResolver = null;
                input = input.Trim(new char[] { ' ', '\n', '\t', '\r', '\0' });
                file.LoadXml(input);
                foreach (XmlNode node in file)
                    foreach (XmlNode snode in node)
                    {
                        if (snode.Name == "ResponseCode") { string ss = snode.InnerText; ResponseCode = ss; }
                        if (snode.Name == "ResponseMessage") { string ss = snode.InnerText; ResponseMessage = ss; }
                        if (snode.Name == "ResponseKey") { string ss = snode.InnerText; ResponseKey = ss; }
                        if (snode.Name == "ResponseData") { 
                            // Splits on commas and drops empty entries, so "1,,2," yields the two
                            // bytes 1 and 2, and empty text gives an empty array.
                            string [] sa = snode.InnerText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            ResponseData = new byte [sa.Length];
                            for (int i =0; i < sa.Length; i++) ResponseData[i] = Byte.Parse(sa[i]);
                        }
                    }

            }
            catch (Exception e)
            {
                // On failure, ResponseData keeps whatever it held, including an array this call
                // assigned before the error occurred.
                System.Diagnostics.Trace.WriteLine("Decoding Error: " + e.Message);
                string code = "98";
                ResponseCode = code;
                string mes = "Coding/Decoding Transmission Error";
                ResponseMessage = mes;
                string respkey = "{00000000-0000-0000-0000-000000000000}";
                ResponseKey = respkey;

            }
        }
    }
}
