/*
 * Runs SunatToken.exe under mono on a free port and checks that SunatTokenGuia returns a token for
 * the right credentials and an "ERROR TOKEN: " text for a wrong password.
 */
using System;
using System.IO;
using Xunit;

namespace ComInterOpExample.Tests
{
    public class SunatTokenGuiaTests
    {
        [Fact]
        public void TokenOnlyForTheRightCredentials()
        {
            int port = TestProcess.FreePort();
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SunatToken.exe");
            // That server matches any path ending in clientessol/ID/oauth2/token/, so the /v1/
            // prefix passes.
            string url = "http://127.0.0.1:" + port + "/v1/clientessol/ID/oauth2/token/";
            using (new TestProcess("mono", stub + " http://127.0.0.1:" + port + "/ ID SECRET USER PASSWORD"))
            {
                ComInterOpClass com = new ComInterOpClass();
                string token = com.SunatTokenGuia(url, "ID", "SECRET", "USER", "PASSWORD");
                Assert.False(String.IsNullOrEmpty(token));
                Assert.DoesNotContain("ERROR TOKEN: ", token);

                Assert.StartsWith("ERROR TOKEN: ", com.SunatTokenGuia(url, "ID", "SECRET", "USER", "WRONG"));
            }
        }
    }
}
