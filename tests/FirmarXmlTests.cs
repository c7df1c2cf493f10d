/*
 * Drives FirmarXML end to end: each test writes a throwaway certificate and a small UBL invoice
 * into its own temp folder, signs the invoice, and checks the returned array, the output files,
 * the signature and the zip. Failures come back as "-1" with an "Error : " message instead of
 * exceptions. The CurrentFolder tests also cover RespuestaSunat, which unpacks a Base64 zip into
 * the process's current directory, so they share a collection that xUnit runs apart from the
 * others.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Ionic.Zip;
using Xunit;

namespace ComInterOpExample.Tests
{
    /// <summary>
    /// Environment.CurrentDirectory is process-wide, so the tests that change it go in this
    /// collection, and DisableParallelization keeps it from running alongside any other collection.
    /// </summary>
    [CollectionDefinition("CurrentFolder", DisableParallelization = true)]
    public class CurrentFolderCollection
    {
    }

    public class FirmarXmlTests
    {
        public const string ExtensionNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";

        /// <summary>
        /// The empty ext:ExtensionContent is where the signature is expected to land, and the
        /// non-ASCII Note checks that the text survives signing and saving.
        /// </summary>
        public const string Invoice = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\""
            + " xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\""
            + " xmlns:ext=\"" + ExtensionNamespace + "\">\n"
            + "  <ext:UBLExtensions><ext:UBLExtension><ext:ExtensionContent/></ext:UBLExtension></ext:UBLExtensions>\n"
            + "  <cbc:UBLVersionID>2.1</cbc:UBLVersionID>\n"
            + "  <cbc:ID>F001-1</cbc:ID>\n"
            + "  <cbc:Note>Panadería Año</cbc:Note>\n"
            + "</Invoice>\n";

        private readonly ComInterOpClass com = new ComInterOpClass();

        public static string NewFolder()
        {
            // A random name per call gives each test its own folder, so tests running in parallel
            // never share cert.pfx or output files.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        [Fact]
        public void SignsTheInvoiceAndZipsIt()
        {
            string dir = NewFolder();
            TestProcess.MakeCertificate(dir);
            // An upper case extension is dropped from the names
            string xmlFile = Path.Combine(dir, "F001-1.XML");
            File.WriteAllText(xmlFile, Invoice);
            string outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;

            string[] result = com.FirmarXML(xmlFile, outDir, Path.Combine(dir, "cert.pfx"), "secreto");

            // result[0] is "0" on success, and results 1 and 2 are the XML and zip paths, joined
            // with a backslash whatever the platform; Take(3) leaves out result[3], the Base64 zip
            // checked below.
            Assert.Equal(new[] { "0", outDir + "\\F001-1.xml", outDir + "\\F001-1.zip" }, result.Take(3));
            Assert.Equal(new[] { "F001-1.xml", "F001-1.zip" }, Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n));

            // The saved XML loads, keeps its text and carries a valid signature
            XmlDocument signed = new XmlDocument { PreserveWhitespace = true };
            // PreserveWhitespace keeps the exact text the reference digests were taken over;
            // dropping whitespace would change the canonical form and make CheckSignature fail.
            signed.Load(result[1]);
            Assert.Contains("Panadería Año", signed.DocumentElement.InnerText);
            XmlNode content = signed.GetElementsByTagName("ExtensionContent", ExtensionNamespace)[0];
            // ExtensionContent started empty and now holds a single node, the Signature element.
            Assert.Equal(1, content.ChildNodes.Count);
            XmlElement signature = (XmlElement)content.FirstChild;
            Assert.Equal("Signature", signature.LocalName);
            Assert.Equal("SignST", signature.GetAttribute("Id"));
            SignedXml signedXml = new SignedXml(signed);
            signedXml.LoadXml(signature);
            // Passing true checks the signature value against this certificate's key only,
            // skipping chain validation, which the self-signed openssl certificate would not pass.
            Assert.True(signedXml.CheckSignature(new X509Certificate2(Path.Combine(dir, "cert.pfx"), "secreto"), true));

            // result[3] is the saved zip, whose one entry is the saved XML
            byte[] zipBytes = Convert.FromBase64String(result[3]);
            // The Base64 in result[3] is byte for byte the zip file written at result[2].
            Assert.Equal(File.ReadAllBytes(result[2]), zipBytes);
            using (ZipFile zip = ZipFile.Read(new MemoryStream(zipBytes)))
            {
                ZipEntry entry = Assert.Single(zip.Entries);
                Assert.Equal("F001-1.xml", entry.FileName);
                MemoryStream entryBytes = new MemoryStream();
                entry.Extract(entryBytes);
                // The zip entry holds the same bytes as the saved XML file.
                Assert.Equal(File.ReadAllBytes(result[1]), entryBytes.ToArray());
            }
        }

        [Fact]
        public void ErrorsReturnMinusOne()
        {
            string dir = NewFolder();
            TestProcess.MakeCertificate(dir);
            string pfx = Path.Combine(dir, "cert.pfx");
            string malformed = Path.Combine(dir, "malformed.xml");
            File.WriteAllText(malformed, "<Invoice>");
            string noExtension = Path.Combine(dir, "sin-extension.xml");
            // Renaming the only ExtensionContent tag keeps the invoice well-formed but leaves no
            // element to sign into.
            File.WriteAllText(noExtension, Invoice.Replace("ExtensionContent", "Other"));
            string invoice = Path.Combine(dir, "F001-1.xml");
            File.WriteAllText(invoice, Invoice);

            // All three calls run while the array is built, before any assertion: malformed XML, a
            // missing ExtensionContent and a wrong PFX password.
            foreach (string[] result in new[]
            {
                com.FirmarXML(malformed, dir, pfx, "secreto"),
                com.FirmarXML(noExtension, dir, pfx, "secreto"),
                com.FirmarXML(invoice, dir, pfx, "wrong"),
            })
            {
                Assert.Equal("-1", result[0]);
                // The prefix here is "Error : ", unlike the "ERROR : " prefix that
                // filetostringbase64 returns.
                Assert.StartsWith("Error : ", result[1]);
            }
        }
    }

    [Collection("CurrentFolder")]
    public class CurrentFolderTests
    {
        private readonly ComInterOpClass com = new ComInterOpClass();

        [Fact]
        public void SignsAgainInTheZipsFolder()
        {
            string dir = FirmarXmlTests.NewFolder();
            TestProcess.MakeCertificate(dir);
            string xmlFile = Path.Combine(dir, "F001-1.xml");
            File.WriteAllText(xmlFile, FirmarXmlTests.Invoice);
            string pfx = Path.Combine(dir, "cert.pfx");
            string outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            // The current folder is saved and restored in finally, so a failing assertion does not
            // leave later tests running inside a temp folder.
            string saved = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = outDir;
                // With outDir as the current folder, the second call finds F001-1.xml and
                // F001-1.zip already there and must still report "0".
                Assert.Equal("0", com.FirmarXML(xmlFile, outDir, pfx, "secreto")[0]);
                Assert.Equal("0", com.FirmarXML(xmlFile, outDir, pfx, "secreto")[0]);
            }
            finally
            {
                Environment.CurrentDirectory = saved;
            }
        }

        [Fact]
        public void RespuestaSunatReadsTheResponseInTheCurrentFolder()
        {
            string dir = FirmarXmlTests.NewFolder();
            string cdrDir = Directory.CreateDirectory(Path.Combine(dir, "cdr")).FullName;
            string response = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                + "<ar:ApplicationResponse xmlns:ar=\"urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2\""
                + " xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\""
                + " xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">"
                + "<cac:DocumentResponse><cac:Response><cbc:ReferenceID>F001-1</cbc:ReferenceID>"
                + "<cbc:ResponseCode>0</cbc:ResponseCode><cbc:Description>La Factura F001-1 ha sido aceptada</cbc:Description>"
                + "</cac:Response></cac:DocumentResponse></ar:ApplicationResponse>";
            string saved = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = cdrDir;
                // RespuestaSunat writes the zip's entries under the current folder and returns one
                // line per element of the Response, as qualified name, colon and text, each ending
                // with a newline.
                Assert.Equal("cbc:ReferenceID:F001-1\ncbc:ResponseCode:0\ncbc:Description:La Factura F001-1 ha sido aceptada\n",
                    com.RespuestaSunat("R-F001-1.zip", Zip("R-F001-1.xml", response, "../x.xml", "fuera")));
                Assert.True(File.Exists(Path.Combine(cdrDir, "R-F001-1.xml")));
                // The "../x.xml" entry does not end up in dir, the parent of the current folder.
                Assert.False(File.Exists(Path.Combine(dir, "x.xml")));

                // Another root gives ""
                Assert.Equal("", com.RespuestaSunat("R-F001-2.zip", Zip("R-F001-2.xml", FirmarXmlTests.Invoice)));
            }
            finally
            {
                Environment.CurrentDirectory = saved;
            }
        }

        // A zip in Base64 holding each name and text given
        private static string Zip(params string[] entries)
        {
            using (ZipFile zip = new ZipFile())
            {
                // entries alternates name and text, so it needs an even length; with an odd length
                // the last name has no text and indexing goes past the end.
                for (int i = 0; i < entries.Length; i += 2)
                    zip.AddEntry(entries[i], entries[i + 1]);
                MemoryStream stream = new MemoryStream();
                zip.Save(stream);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
