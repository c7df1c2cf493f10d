using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ComInterOpExample.Tests
{
    // Runs the outside programs that the tests need: openssl, the SMTP server and the token stand-in
    public class TestProcess : IDisposable
    {
        private readonly Process process;

        // Starts a server and waits for the first line it prints, which tells it is ready
        public TestProcess(string file, string arguments)
        {
            process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.NotNull(process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }

        // Runs a program to its end and fails the test when it fails
        public static void Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, errors);
            }
        }

        // Makes cert.pem and key.pem for localhost, and cert.pfx with the password "secreto", in dir
        public static void MakeCertificate(string dir)
        {
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1"
                + " -keyout " + Path.Combine(dir, "key.pem") + " -out " + Path.Combine(dir, "cert.pem"));
            // Mono reads only the legacy PKCS#12 encryption
            Run("openssl", "pkcs12 -export -legacy -passout pass:secreto -inkey " + Path.Combine(dir, "key.pem")
                + " -in " + Path.Combine(dir, "cert.pem") + " -out " + Path.Combine(dir, "cert.pfx"));
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
