/*
 * Tests sendMail against a local SMTP server script, which is started with the generated
 * certificate and key, an account and a mailbox file that the test reads back. It also checks the
 * message returned for each invalid argument. For the duration of the send test, only the
 * certificate made for it is trusted.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace ComInterOpExample.Tests
{
    public class SendMailTests
    {
        private readonly ComInterOpClass com = new ComInterOpClass();

        [Fact]
        public void SendsThroughStartTlsWithLogin()
        {
            string dir = FirmarXmlTests.NewFolder();
            TestProcess.MakeCertificate(dir);
            string cert = Path.Combine(dir, "cert.pem"), key = Path.Combine(dir, "key.pem"), mailbox = Path.Combine(dir, "mailbox");
            string attachment = Path.Combine(dir, "factura.txt");
            File.WriteAllText(attachment, "F001-1");

            // Trust the certificate made here and no other
            string thumbprint = new X509Certificate2(cert).Thumbprint;
            // The callback is process-wide, so it accepts only the certificate whose thumbprint
            // matches the one made here, and it is cleared in finally.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                new X509Certificate2(certificate).Thumbprint == thumbprint;

            int port = TestProcess.FreePort();
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smtp_server.py");
            try
            {
                // TestProcess returns once the server prints its first line, and disposing it
                // kills the server even when an assertion fails.
                using (new TestProcess("/usr/bin/python3", String.Join(" ", script, port, cert, key, "ventas@x.pe", "clave", mailbox)))
                {
                    string[] to = { "a@x.pe", "b@x.pe" };
                    // The empty name and the missing file do not stop the send; only factura.txt
                    // is checked in the stored mail.
                    string[] attachments = { attachment, "", Path.Combine(dir, "missing.pdf") };
                    Assert.Equal("Correo Enviado Correctamente",
                        com.sendMail("127.0.0.1", port, "ventas@x.pe", "clave", to, "Factura F001-1", "Adjuntamos su factura", attachments));

                    string stored = File.ReadAllText(mailbox);
                    Assert.Contains("a@x.pe", stored);
                    Assert.Contains("b@x.pe", stored);
                    Assert.Contains("Factura F001-1", stored);
                    Assert.Contains("Adjuntamos su factura", stored);
                    Assert.Contains("factura.txt", stored);

                    // A wrong password returns the server's error text instead of throwing, and
                    // the mailbox gains no new message.
                    string wrong = com.sendMail("127.0.0.1", port, "ventas@x.pe", "otra", to, "Asunto", "Cuerpo");
                    Assert.Contains("Authentication credentials invalid", wrong);
                    Assert.DoesNotContain("Cuerpo", File.ReadAllText(mailbox));
                }
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
        }

        [Fact]
        public void InvalidInputReturnsItsMessage()
        {
            string[] to = { "a@x.pe" };
            // Each empty or missing argument gets its own message; a null recipient array and an
            // empty one give the same message.
            Assert.Equal("Servidor SMTP invalido", com.sendMail("", 25, "u@x.pe", "p", to, "s", "b"));
            Assert.Equal("Cuenta Usuario invalido", com.sendMail("h", 25, "", "p", to, "s", "b"));
            Assert.Equal("Cuenta Password invalido", com.sendMail("h", 25, "u@x.pe", "", to, "s", "b"));
            Assert.Equal("Email Destinatarios invalidos", com.sendMail("h", 25, "u@x.pe", "p", null, "s", "b"));
            Assert.Equal("Email Destinatarios invalidos", com.sendMail("h", 25, "u@x.pe", "p", new string[0], "s", "b"));
            Assert.Equal("Email Asunto invalido", com.sendMail("h", 25, "u@x.pe", "p", to, "", "b"));
            Assert.Equal("Email Cuerpo/Mensaje invalido", com.sendMail("h", 25, "u@x.pe", "p", to, "s", ""));
        }
    }
}
