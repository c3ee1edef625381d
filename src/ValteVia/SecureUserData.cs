/*
 * Collects a user's login, broker and account details together with machine identifiers and hash
 * keys derived from them, and stores them as an encrypted XML file. GenerateXML uses reflection to
 * turn every public property into an element of a UserInfo document. WritePasswordFile(Path)
 * encrypts that UTF-16 text with XXTEA and writes it to Path/PasswordFileName, and
 * ReadPasswordFile reverses these steps, assigning elements back to fields by name. Both
 * constructors query the machine identifiers through CALLATORInternalSecurityFunctions and derive
 * the hardware hash key from them, so creating an instance always runs those queries.
 */
#region Using Directives

using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

#endregion

namespace ValteVia
{
    [Serializable] internal class SecureUserData
    {
        #region Variables
        private string pwdfn;
        private string sfn;
        private string un;
        private string pw;
        private string broe;
        private string ac;
        private string appn;
        private string sid;
        private string biosn;
        private string cpun;
        private string mobon;
        private string wsn;
        private string macad;
        /// <summary>
        /// Derived from the broker name by the public constructor; the protected constructor leaves
        /// it null.
        /// </summary>
        private string brokhashkey;
        private string accthashkey;
        /// <summary>
        /// Computed in both constructors from the motherboard, BIOS, CPU and MAC values captured at
        /// the same time.
        /// </summary>
        private string hwhashkey;
        /// <summary>
        /// Set from the secure file name by the public constructor only.
        /// </summary>
        private string sfhashkey;
        private string userhashkey;
        #endregion
        #region Properties

        /// <summary>
        /// The property names double as XML element names in GenerateXML and ReadPasswordFile, so
        /// renaming a property stops existing files from filling it.
        /// </summary>
        public string PasswordFileName { get { return pwdfn; } set { pwdfn = value; } }
        public string SecureFileName { get { return sfn; } set { sfn = value; } }
        public string UserName { get { return un; } set { un = value; } }
        public string PassWord { get { return pw; } set { pw = value; } }
        public string Broker { get { return broe; } set { broe = value; } }
        public string AccountNumber { get { return ac; } set { ac = value; } }

        public string ApplicationName { get { return appn; } set { appn = value; } }
        public string SID { get { return sid; } set { sid = value; } }
        public string BIOS_SerialNumber { get { return biosn; } set { biosn = value; } }
        public string CPU_SerialNumber { get { return cpun; } set { cpun = value; } }
        public string MotherBoard_SerialNumber { get { return mobon; } set { mobon = value; } }
        public string Windows_SerialNumber { get { return wsn; } set { wsn = value; } }
        public string MAC_Address { get { return macad; } set { macad = value; } }

        public string BrokerHashKey { get { return brokhashkey; } set { brokhashkey = value; } }
        public string AccountHashKey { get { return accthashkey; } set { accthashkey = value; } }
        public string HardwareHashKey { get { return hwhashkey; } set { hwhashkey = value; } }
        public string SecureFileHashKey { get { return sfhashkey; } set { sfhashkey = value; } }
        public string UserHashKey { get { return userhashkey; } set { userhashkey = value; } }

        #endregion

        #region Security Helpers
        /// <summary>
        /// Encrypt and Decrypt build the same fixed four-word key on every call, so a file written
        /// by WritePasswordFile can be read back by ReadPasswordFile.
        /// </summary>
        protected byte[] Encrypt(byte[] byteDataIn)
        {
            uint[] key = new uint[4];
            key[0] = 0x00000000;
            key[1] = 0x00000000;
            key[2] = 0x00000000;
            key[3] = 0x00000000;
            return(XXTEA.Encrypt(key, byteDataIn));
         }
        /// <summary>
        /// Encodes the string as UTF-16 before encrypting, which matches the decoding that Decrypt
        /// applies.
        /// </summary>
        protected byte[] Encrypt(string strDataIn)
        {
            uint[] key = new uint[4];
            key[0] = 0x00000000;
            key[1] = 0x00000000;
            key[2] = 0x00000000;
            key[3] = 0x00000000;
            return (XXTEA.Encrypt(key, System.Text.Encoding.Unicode.GetBytes(strDataIn)));
         }
        /// <summary>
        /// Inverse of Encrypt: decrypts first, then reads the bytes as UTF-16.
        /// </summary>
        protected string Decrypt(byte[] byteDataIn)
        {
            uint[] key = new uint[4];
            key[0] = 0x00000000;
            key[1] = 0x00000000;
            key[2] = 0x00000000;
            key[3] = 0x00000000;
            return (System.Text.Encoding.Unicode.GetString(XXTEA.Decrypt(key, byteDataIn)));
        }
        #endregion

        /// <summary>
        /// Joins all eighteen fields in declaration order, one per line, with no newline after the
        /// last; null fields become empty lines.
        /// </summary>
        public override string ToString()
        {
            string data = pwdfn + "\n";
            data += sfn + "\n";
            data += un + "\n";
            data += pw + "\n";
            data += broe + "\n";
            data += ac + "\n";
            data += appn + "\n";
            data += sid + "\n";
            data += biosn + "\n";
            data += cpun + "\n";
            data += mobon + "\n";
            data += wsn + "\n";
            data += macad + "\n";
            data += brokhashkey + "\n";
            data += accthashkey + "\n";
            data += hwhashkey + "\n";
            data += sfhashkey + "\n";
            data += userhashkey;
            return (data);
        }

        /// <summary>
        /// Reads Path/PasswordFileName, so pwdfn must already be set; the file's own
        /// PasswordFileName element can then replace it. Elements are matched by name one level
        /// below the root, and missing elements leave their fields unchanged. The nine values from
        /// CPU_SerialNumber through UserHashKey pass through SecureMethods.StringToSecureString
        /// before assignment; the others are stored as read.
        /// </summary>
        public void ReadPasswordFile(string Path)
        {
            byte[] rdbuff = File.ReadAllBytes(Path + "/" + pwdfn);
            // Trims line breaks and null characters from both ends so that padding left after
            // decryption does not reach LoadXml.
            string passfile = Decrypt(rdbuff).Trim(new char[] { '\n', '\r', '\0'});
            XmlDocument file = new XmlDocument();
            file.XmlResolver = null;
            file.LoadXml(passfile);
            foreach (XmlNode node in file)
                foreach (XmlNode snode in node)
                {
                    if (snode.Name == "PasswordFileName") this.pwdfn = snode.InnerText;
                    if (snode.Name == "SecureFileName") this.sfn = snode.InnerText;
                    if (snode.Name == "UserName") this.un = snode.InnerText;
                    if (snode.Name == "PassWord") this.pw = snode.InnerText;
                    if (snode.Name == "Broker") this.broe = snode.InnerText;
                    if (snode.Name == "AccountNumber") this.ac = snode.InnerText;
                    if (snode.Name == "ApplicationName") this.ApplicationName = snode.InnerText;
                    if (snode.Name == "SID") this.SID = snode.InnerText;
                    if (snode.Name == "BIOS_SerialNumber") this.BIOS_SerialNumber = snode.InnerText;
                    if (snode.Name == "CPU_SerialNumber") this.CPU_SerialNumber = SecureMethods.StringToSecureString( snode.InnerText);
                    if (snode.Name == "MotherBoard_SerialNumber") this.MotherBoard_SerialNumber = SecureMethods.StringToSecureString(snode.InnerText);
                    if (snode.Name == "Windows_SerialNumber") this.Windows_SerialNumber = SecureMethods.StringToSecureString(snode.InnerText);
                    if (snode.Name == "MAC_Address") this.MAC_Address = SecureMethods.StringToSecureString(snode.InnerText);
                    if (snode.Name == "BrokerHashKey") this.BrokerHashKey = SecureMethods.StringToSecureString(snode.InnerText);
                    if (snode.Name == "AccountHashKey") this.AccountHashKey = SecureMethods.StringToSecureString(snode.InnerText);
                    if (snode.Name == "HardwareHashKey") this.HardwareHashKey = SecureMethods.StringToSecureString(snode.InnerText);
                    if (snode.Name == "SecureFileHashKey") this.SecureFileHashKey = SecureMethods.StringToSecureString(snode.InnerText);
                    if (snode.Name == "UserHashKey") this.UserHashKey = SecureMethods.StringToSecureString(snode.InnerText);
                }
        }

        /// <summary>
        /// Encrypts the GenerateXML output as UTF-16 and writes it to Path/PasswordFileName,
        /// replacing any existing file. ReadPasswordFile reads it back with the same key and
        /// encoding.
        /// </summary>
        public void WritePasswordFile(string Path)
        {
            string xml = GenerateXML();
            byte[] inbuff = System.Text.Encoding.Unicode.GetBytes(xml);
            byte[] outbuff = Encrypt(inbuff);
            File.WriteAllBytes(Path + "/" + pwdfn, outbuff);
        }

        public void WritePasswordFile()
        {
            string xml = GenerateXML();

            byte[] inbuff = System.Text.Encoding.Unicode.GetBytes(xml);
            byte[] outbuff = Encrypt(inbuff);
        }

        /// <summary>
        /// Element order follows GetProperties, which .NET does not guarantee to be declaration
        /// order. ReadPasswordFile matches elements by name, so order has no effect when reading.
        /// </summary>
        public string GenerateXML()
        {
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-16\" standalone=\"yes\" ?>\n";
            xml += "<UserInfo>\n";
            foreach (System.Reflection.PropertyInfo property in typeof(SecureUserData).GetProperties())
            {
                // The cast requires every public property to be a string; adding a property of
                // another type makes this throw InvalidCastException.
                string value = (string)property.GetValue(this, null);
                // Escape turns <, >, &, quotes and apostrophes into entities. A null value gives
                // an empty element, which ReadPasswordFile reads back as an empty string rather
                // than null.
                xml += "\t<" + property.Name + ">" + System.Security.SecurityElement.Escape(value) + "</" + property.Name + ">\n";
            }
            xml += "</UserInfo>\n";
            // Removes the trailing newline left after the closing UserInfo tag.
            return (xml.Trim(new char[] { '\n', '\r', '\0' }));
           
        }

        /// <summary>
        /// Fills the identity fields from the arguments and the machine queries, then derives each
        /// hash key. The broker and account hash keys are computed after Broker and AccountNumber
        /// are set, and the secure file hash from securefilename. The user name, password and user
        /// hash key start as "None".
        /// </summary>
        public SecureUserData (string path, string passwordfilename, string securefilename, 
            string appname, string broker, string accountnumber) : base ()
        {
            un = "None";
            pw = "None";

            appn = appname;

            sid = CALLATORInternalSecurityFunctions.GetSID();
            biosn =  CALLATORInternalSecurityFunctions.GetBIOSSerialNumber();
            cpun =  CALLATORInternalSecurityFunctions.GetCPUSerialNumber();
            mobon =  CALLATORInternalSecurityFunctions.GetMotherBoardSerialNumber();
            wsn = CALLATORInternalSecurityFunctions.GetWindowsSerialNumber();
            macad = CALLATORInternalSecurityFunctions.GetMACAddress();
            string mac = macad, cpu = cpun, bios = biosn, mob = mobon;

            // Calling ToString on these copies throws NullReferenceException if any hardware query
            // returned null, so construction fails in that case.
            hwhashkey = CALLATORInternalSecurityFunctions.GetHardwareHashKey(mob.ToString(),
                bios.ToString(), cpu.ToString(), mac.ToString());

            pwdfn = passwordfilename;
            SecureFileName = securefilename;
            Broker = broker;
            AccountNumber = accountnumber;

            string broke = broe;
            // broke.ToString() throws when broker is null, and acct.ToString() below does the same
            // when accountnumber is null.
            brokhashkey = CALLATORInternalSecurityFunctions.GetBrokerHashKey(broke.ToString());
            string acct = ac;
            accthashkey = CALLATORInternalSecurityFunctions.GetAccountHashKey(acct.ToString());

            sfhashkey = CALLATORInternalSecurityFunctions.GetFileHash(securefilename);

            userhashkey = "None";
        }

        // Protected data initialization
        protected SecureUserData() : base ()
        {
            // Only the user name, password and application name get "None", alongside the machine
            // identifiers and hardware hash key. The file names, broker, account, their hash keys,
            // the secure file hash and the user hash key stay null.
            string nonename = "None";
            un = nonename;
            pw = nonename;
            appn = nonename;
            sid = CALLATORInternalSecurityFunctions.GetSID();
            biosn = CALLATORInternalSecurityFunctions.GetBIOSSerialNumber();
            cpun = CALLATORInternalSecurityFunctions.GetCPUSerialNumber();
            mobon = CALLATORInternalSecurityFunctions.GetMotherBoardSerialNumber();
            wsn = CALLATORInternalSecurityFunctions.GetWindowsSerialNumber();
            macad = CALLATORInternalSecurityFunctions.GetMACAddress();
            string mac = macad, cpu = cpun, bios = biosn, mob = mobon;

            hwhashkey = CALLATORInternalSecurityFunctions.GetHardwareHashKey(mob.ToString(),
                bios.ToString(), cpu.ToString(), mac.ToString());
        }


    }
}
