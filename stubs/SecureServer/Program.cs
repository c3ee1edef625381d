// Stand-in for the vendor's secure licence server, which can't be had here. It takes the user's
// secure data that Module1.iv posts, and always refuses the licence: its reply is the refusal,
// encrypted with the UserHashKey of the posted data, as CALLATORSecureResponse.DecodeResponse reads it.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using ValteVia;

namespace SecureServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["SecureServer"];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Console.WriteLine("Secure server stand-in listening on " + address);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XmlDocument userData = new XmlDocument();
                userData.LoadXml(new StreamReader(context.Request.InputStream).ReadToEnd());
                string key = userData.DocumentElement["UserHashKey"].InnerText;
                string response = "<SecureResponse><ResponseCode>0</ResponseCode>"
                    + "<ResponseMessage>Licence refused by the secure server</ResponseMessage>"
                    + "<ResponseKey>{00000000-0000-0000-0000-000000000000}</ResponseKey></SecureResponse>";
                string reply = "{" + string.Join(",", XXTEA.Encrypt(XXTEA.GetKey(key), response)) + "}";
                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
