/*
 * Runs the licence check against the refusing secure server from stubs/SecureServer, which the
 * fixture starts as a separate mono process at the address in the plug-in's SecureServer setting.
 * Each test writes a password file with SecureUserData and calls Module1.RunSecurity with
 * unmanaged strings it releases afterwards. It then checks the result code, the message and the
 * hash keys written back into the file. The decode-failure test points the setting at a local
 * listener returning unreadable data and restores the setting in a finally block.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ValteVia;
using Xunit;

namespace CyleDor.Tests
{
    // Starts the secure-server stand-in (stubs/SecureServer) at the plug-in's SecureServer setting.
    public class SecureServerFixture : IDisposable
    {
        private readonly Process server;

        public SecureServerFixture()
        {
            string folder = Path.GetDirectoryName(Globals.GetAssemblyPath());
            string address = ConfigurationManager.OpenExeConfiguration(Globals.GetAssemblyPath()).AppSettings.Settings["SecureServer"].Value;
            server = Process.Start(new ProcessStartInfo("mono", Path.Combine(folder, "SecureServer.exe") + " " + address)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Waits for the server's startup line, printed after its listener starts, so no test
            // posts before it is listening.
            server.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            server.Kill();
            // Waiting after Kill makes sure the process has exited before disposal finishes.
            server.WaitForExit();
        }
    }

    public unsafe class SecurityTests : IClassFixture<SecureServerFixture>
    {
        private static readonly string folder = Path.GetDirectoryName(Globals.GetAssemblyPath());

        private static void WritePasswordFile(string name, string user, string password)
        {
            SecureUserData userData = new SecureUserData(folder, name, Globals.GetAssemblyPath(), "None", "None", "None");
            userData.UserName = user;
            userData.PassWord = password;
            userData.WritePasswordFile(folder);
        }

        private static int RunSecurity(string passwordFile)
        {
            sbyte* path = Globals.convertString(folder);
            sbyte* file = Globals.convertString(passwordFile);
            sbyte* broker = Globals.convertString("SomeBroker");
            sbyte* appid = Globals.convertString("CyleDor");
            // Clears the shared response so a value left by an earlier test can't satisfy this
            // test's assertions.
            Globals.SecurityResponse = null;
            int code = Module1.RunSecurity(path, file, broker, 1234, appid);
            Module1.FreeMemory(path);
            Module1.FreeMemory(file);
            Module1.FreeMemory(broker);
            Module1.FreeMemory(appid);
            return code;
        }

        private static string SecurityMessage()
        {
            sbyte* message = Module1.SecurityMessage();
            string text = Globals.ConvertSBytePointer(message);
            Module1.FreeMemory(message);
            return text;
        }

        private static SecureUserData ReadPasswordFile(string name)
        {
            SecureUserData stored = new SecureUserData(folder, name, Globals.GetAssemblyPath(), "None", "None", "None");
            stored.ReadPasswordFile(folder);
            return stored;
        }

        [Fact]
        public void SecureUserDataTurnsBlankValuesIntoNone()
        {
            WritePasswordFile("blank.pwd", "trader", "secret");
            // "", " " and null each become "None": the application name is checked directly, and
            // the broker and account through the hash keys written to the file.
            Assert.Equal("None", Module1.CreateSecureUserData(folder, "blank.pwd", "", " ", null).ApplicationName);
            SecureUserData stored = ReadPasswordFile("blank.pwd");
            Assert.Equal(CALLATORInternalSecurityFunctions.GetBrokerHashKey("None"), stored.BrokerHashKey);
            Assert.Equal(CALLATORInternalSecurityFunctions.GetAccountHashKey("None"), stored.AccountHashKey);
        }

        [Fact]
        public void SecureUserDataKeepsAPasswordWithMarkupCharacters()
        {
            WritePasswordFile("markup.pwd", "trader", "s<c&t");
            Module1.CreateSecureUserData(folder, "markup.pwd", "CyleDor", "SomeBroker", "1234");
            // A password containing < and & must come back unchanged, so writing and reading the
            // file must keep markup characters intact.
            Assert.Equal("s<c&t", ReadPasswordFile("markup.pwd").PassWord);
        }

        [Fact]
        public void RunSecurityReturnsTheServersRefusalAndWritesTheHashKeysBack()
        {
            WritePasswordFile("user.pwd", "trader", "secret");
            // The server's refusal gives code 0 and its message text.
            Assert.Equal(0, RunSecurity("user.pwd"));
            Assert.Equal("Licence refused by the secure server", SecurityMessage());
            SecureUserData stored = ReadPasswordFile("user.pwd");
            // The user key comes from user, password and "None"; the account and broker keys come
            // from the values passed to RunSecurity.
            Assert.Equal(CALLATORInternalSecurityFunctions.GetUserHashKey("trader", "secret", "None"), stored.UserHashKey);
            Assert.Equal(CALLATORInternalSecurityFunctions.GetAccountHashKey("1234"), stored.AccountHashKey);
            Assert.Equal(CALLATORInternalSecurityFunctions.GetBrokerHashKey("SomeBroker"), stored.BrokerHashKey);
        }

        [Fact]
        public void RunSecurityWithoutPasswordFileKeepsTheUninitialisedResponse()
        {
            // Without a password file, RunSecurity gives -1 and the message stays that of a
            // freshly created response.
            Assert.Equal(-1, RunSecurity("missing.pwd"));
            Assert.Equal(new CALLATORSecureResponse().ResponseMessage, SecurityMessage());
        }

        [Fact]
        public void RunSecurityGivesCode98ForAReplyThatCantBeDecoded()
        {
            WritePasswordFile("user.pwd", "trader", "secret");
            Configuration config = ConfigurationManager.OpenExeConfiguration(Globals.GetAssemblyPath());
            string server = config.AppSettings.Settings["SecureServer"].Value;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8732/");
            listener.Start();
            // The thread answers exactly one request and then ends, so the Join in the finally
            // block can return.
            Thread replier = new Thread(() =>
            {
                HttpListenerContext context = listener.GetContext();
                // The reply has the braces-and-commas shape of an encrypted answer but can't be
                // decrypted into a response, which RunSecurity reports as 98.
                byte[] body = Encoding.UTF8.GetBytes("{1,2,3}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            replier.Start();
            try
            {
                config.AppSettings.Settings["SecureServer"].Value = "http://127.0.0.1:8732/";
                // Saved before the call so the config file itself, not only this in-memory copy,
                // names the local listener.
                config.Save();
                Assert.Equal(98, RunSecurity("user.pwd"));
            }
            finally
            {
                // Restores the fixture's address even if the assertion fails, so later tests reach
                // the running server again.
                config.AppSettings.Settings["SecureServer"].Value = server;
                config.Save();
                // The five-second limit keeps the test from hanging if no request ever reached the
                // listener.
                replier.Join(5000);
                listener.Close();
            }
        }
    }
}
