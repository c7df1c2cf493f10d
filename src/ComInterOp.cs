/*
 * Exposes an IDispatch-only COM object whose methods a COM host calls to send SMTP mail, move
 * files to and from Base64, sign a UBL XML document with an X.509 certificate and pack it into a
 * ZIP, read the response XML inside a returned ZIP, hash a file with SHA-256, and fetch an OAuth
 * password-grant access token. The interface fixes a dispatch id for each member, and the class
 * declares no generated class interface, so COM clients reach only the interface members. The
 * methods share no state and need no call order. Several of them report failure as a returned
 * message instead of an exception, but some let exceptions reach the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Net.Mail;
using System.Net;
using Ionic.Zip;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Xml;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace ComInterOpExample
{
    // As an interface, describes the members that will be exposed
    [Guid("69C85C8D-DBEB-4d85-83A7-7E5077AD11BA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface iInterface
    {
             /// <summary>
             /// Late-bound callers reach each member through these dispatch ids, so changing a
             /// number changes which member such callers reach.
             /// </summary>
             [DispId(1)]
        string sendMail(
            string accountSrv, int accountPort, string accountID,
                    string accoungPwd, string[] mailTo, string mailSubject,
                    string mailBody, string[] mailAttachment = null);

            [DispId(2)]
        string base64toArrayByte(string path, string base64);

            [DispId(3)]
        string Base64Decode(string base64EncodedData);

            [DispId(4)]
        string filetostringbase64(string path);

        /// <summary>
        /// Returns a five-slot string array whose layout is described inside the implementation.
        /// </summary>
        [DispId(5)]
        string[] FirmarXML(string xmlFile, string xmlPath, string crtFile, string crtPassword);

        [DispId(6)]
        string RespuestaSunat(string fileZip, string base64String);

        [DispId(7)]
        string ConexionSunat();

        [DispId(8)]
        string GetChecksum(string file);

        [DispId(9)]
        string SunatTokenGuia(string url, string clientId, string clientKey, string userName, string passWord);

    }


    // As a class, provides implementation for the interface
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("ComInterOpClass")]
    [Guid("0C216A19-E1B7-4b05-86D3-4C516BDDC041")]
    public class ComInterOpClass : iInterface
    {

        /// <summary>
        /// The checks run in this order, and the first failing one returns its message before any
        /// message or client is created.
        /// </summary>
        public string sendMail(string accountSrv, int accountPort, string accountID,
                    string accoungPwd , string[] mailTo , string mailSubject,
                    string mailBody , string[]  mailAttachment = null)
        {
            
            //Validamos Entrada de Datos
            if (String.IsNullOrEmpty(accountSrv))
                return "Servidor SMTP invalido";
            else if (String.IsNullOrEmpty(accountID))
                return "Cuenta Usuario invalido";
            else if (accountPort <= 0)
                return "Cuenta Puerto invalido";
            else if (String.IsNullOrEmpty(accoungPwd))
                return "Cuenta Password invalido";
            else if ( mailTo == null || mailTo.Length == 0)
                return "Email Destinatarios invalidos";
            else if (String.IsNullOrEmpty(mailSubject))
                return "Email Asunto invalido";
            else if (String.IsNullOrEmpty(mailBody))
                return "Email Cuerpo/Mensaje invalido";
            
            // Only SmtpException is caught, so other errors escape to the COM caller as
            // exceptions, such as a malformed address rejected by MailAddress or an unreadable
            // attachment.
            try
            {
                using (var _email = new MailMessage())
                using (SmtpClient _smtp = new SmtpClient(accountSrv))
                // Mono's MailMessage.Dispose leaves the attachments' files open, so they are
                // disposed themselves, after sending or failing
                using (_email.Attachments)
                {


                    // The account ID doubles as the sender address, so it must be a valid mail
                    // address as well as the login name.
                    _email.From = new MailAddress(accountID);

                    foreach(String to in mailTo)
                        _email.To.Add(to);

                    _email.Subject = mailSubject;
                    _email.Body = mailBody;

                    // A null attachment array counts as empty, and blank or nonexistent paths are
                    // skipped silently, so the mail still goes out without them.
                    foreach (String att in mailAttachment ?? new string[0])
                    {
                        //Adicion de archivos adjuntos
                        if(!String.IsNullOrEmpty(att))
                        {
                            if(File.Exists(att))
                            {
                                System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(att);
                                _email.Attachments.Add(attachment);
                            }
                        
                        }
                    }
                

                    // TLS is always switched on; SmtpClient does this with STARTTLS on the given
                    // port, so the server must offer STARTTLS there.
                    _smtp.Port = accountPort;
                    _smtp.UseDefaultCredentials = false;
                    _smtp.Credentials = new NetworkCredential(accountID, accoungPwd);
                    _smtp.EnableSsl = true;
                    _smtp.Send(_email);

                    return "Correo Enviado Correctamente";
                }
            }
            catch ( SmtpException ex)
            {
                // StatusCode is an SmtpStatusCode enum, so the text starts with its name, for
                // example "MailboxBusy-" followed by the message.
                return ex.StatusCode + "-" + ex.Message;
            }
        }

        /// <summary>
        /// Decodes the Base64 text and writes the bytes to path, overwriting any file already
        /// there.
        /// </summary>
        public string base64toArrayByte(string path , string base64)
        {
            var _result = "";
            try
            {

            
                // Null or empty input writes nothing and returns the empty string. Otherwise the
                // method returns "OK" or the exception message, for example from malformed Base64.
                if (!String.IsNullOrEmpty(base64))
                {
                    File.WriteAllBytes(path, Convert.FromBase64String(base64));
                    _result = "OK";
                }
            }
            catch(Exception ex )
            {
                _result = ex.Message;
            }
            return _result;
            }

            /// <summary>
            /// Nothing is caught here, so invalid Base64 throws to the caller. The bytes are read
            /// as UTF-8, so "SG9sYQ==" returns "Hola".
            /// </summary>
            public string Base64Decode(string base64EncodedData)
            {
            byte[] base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
            }

            /// <summary>
            /// Reads the whole file into memory and returns it as Base64.
            /// </summary>
            public string filetostringbase64(string path)
            {
                var _result = "" ;

                try
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    _result = Convert.ToBase64String(bytes);
                }
                catch(Exception ex)
                {
                    // The "ERROR : " prefix holds a space and colon, which Base64 output never
                    // contains, so the caller can tell failure from data.
                    _result = "ERROR : " + ex.Message;
                }

                return _result;
        }

        public string SavePDF()
        {
            var _result = "HOLA";
            return _result;
        }

            /// <summary>
            /// Checks that the XML parses and reloads it with whitespace kept. It then empties the
            /// first UBL ExtensionContent node, signs the whole document, and places the signature
            /// in that node. The result is written as ISO-8859-1 to xmlPath, and a ZIP holding that
            /// one file is saved beside it and also returned as Base64.
            /// </summary>
            public string[] FirmarXML(string xmlFile, string xmlPath, string crtFile, string crtPassword)
            {
                // Every slot is set to a string first, so the array handed back to COM holds no
                // null elements.
                string[] result = new string[5];
                //Estructura de result
                //   result[0] = Error 0 = OK,  -1 = ERROR
                //   result[1] = Mensaje de error o Ruta del XML Firmado
                //   result[2] = Ruta del ZIP
                //   result[3] = ZIP Firmado en Base64
                result[0] = "0";
                result[1] = "";
                result[2] = "";
                result[3] = "";
                result[4] = "";
                

                try
                {
                    XmlDocument document = new XmlDocument();
                    // With no resolver, external DTDs and entities are not fetched while loading.
                    document.XmlResolver = null;

                    try
                    {
                        // This load only checks that the file parses; a parse error returns -1
                        // before anything is read again or written.
                        document.Load(xmlFile);
                    }
                    catch (XmlException ex)
                    {
                        result[0] = "-1";
                        result[1] = "Error : " + ex.Message;
                        return result;
                    }

                
                // The name without its extension: "F001-1.XML" gives "F001-1".
                string nameFile = Path.GetFileNameWithoutExtension(xmlFile);

                // The separator is a literal backslash. xmlPath "C:\out" and file "F001-1.xml"
                // give "C:\out\F001-1.xml" and "C:\out\F001-1.zip".
                var fileName = String.Format("{0}\\{1}.xml", xmlPath, nameFile);
                var fileZipName = String.Format("{0}\\{1}.zip", xmlPath, nameFile);

                string streamXmlZipBase64 = "";

                try
                {

                    string extcns = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
                    // The certificate file must carry the private key, opened with crtPassword. If
                    // the key is missing or is not RSA, the failure is reported through the catch
                    // blocks below.
                    X509Certificate2 certificate = new X509Certificate2(crtFile, crtPassword);

                    var bytes = System.IO.File.ReadAllBytes(xmlFile);

                    XmlDocument docXML = new XmlDocument();
                    docXML.XmlResolver = null;
                    using (MemoryStream ms = new MemoryStream(bytes))
                    {
                        // Whitespace must be kept from load time onward, because the digest covers
                        // the exact text, and reformatting after signing would break verification.
                        docXML.PreserveWhitespace = true;
                        docXML.Load(ms);

                        //Obteniendo Nodo de ExtensionContent
                        int elementPos = 0;
                        // Only the first ExtensionContent in the CommonExtensionComponents
                        // namespace is used; a document without one fails with the message below.
                        var ublExtensionContent = docXML.GetElementsByTagName("ExtensionContent", extcns).Item(elementPos);

                        if (ublExtensionContent == null)
                        {
                            throw new InvalidOperationException("No se pudo encontrar el nodo ExtensionContent en el XML");
                        }

                        // Clearing the node removes any earlier content or signature before the
                        // digest is taken, so the signature covers the document with this node
                        // empty.
                        ublExtensionContent.RemoveAll();

                        //Preparando Firma
                        SignedXml signedXml = new SignedXml(docXML);
                        // Set the key that will be used to sign the SignedXml object
                        signedXml.SigningKey = (RSA)certificate.PrivateKey;

                        System.Security.Cryptography.Xml.Signature XMLSignature = signedXml.Signature;

                        // Set an enveloped signature transform for the reference
                        XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
                        // The empty URI references the whole document. The enveloped transform
                        // drops the Signature element when the digest is computed, so the
                        // signature can sit inside what it signs.
                        Reference reference = new Reference(string.Empty);
                        reference.AddTransform(env);

                        // Add the reference to the SignedXml object.
                        XMLSignature.SignedInfo.AddReference(reference);

                        // Add an X509Data KeyInfo
                        KeyInfo keyInfo = new KeyInfo();
                        KeyInfoX509Data x509Data = new KeyInfoX509Data(certificate);
                        // The subject name goes in the same X509Data clause as the certificate.
                        x509Data.AddSubjectName(certificate.Subject);
                        keyInfo.AddClause(x509Data);
                        XMLSignature.KeyInfo = keyInfo;

                        // Identificador único de la firma
                        XMLSignature.Id = "SignST";

                        // This must come after the reference and KeyInfo are set and before the
                        // signature is appended, since the digest is taken from the document as it
                        // stands now.
                        signedXml.ComputeSignature();

                        //Adicionando Firma al Documento XML
                        ublExtensionContent.AppendChild(signedXml.GetXml());

                        // The output is encoded as ISO-8859-1.
                        XmlWriterSettings settings = new XmlWriterSettings
                        {
                            Encoding = System.Text.Encoding.GetEncoding("ISO-8859-1")
                        };
                        // The declaration, if the document starts with one, is rewritten to
                        // "iso-8859-1" so the declared encoding matches the bytes written.
                        XmlDeclaration declaration = docXML.FirstChild as XmlDeclaration;
                        if (declaration != null)
                        {
                            declaration.Encoding = settings.Encoding.WebName;
                        }

                        using (MemoryStream ms2 = new MemoryStream())
                        {
                            // The writer is disposed before ToArray so that all its buffered
                            // output is flushed into ms2.
                            using (XmlWriter writer = XmlWriter.Create(ms2, settings))
                            {
                                docXML.WriteTo(writer);
                            }
                            // The signed bytes are kept as Base64 and decoded twice below, once
                            // for the disk copy and once for the ZIP entry.
                            streamXmlZipBase64 = Convert.ToBase64String(ms2.ToArray());
                        }

                    }
                }
                catch (XmlException ex)
                {
                    // These inner catches return before any file is written.
                    result[0] = "-1";
                    result[1] = "Error : " + ex.Message;
                    return result;
                }
                catch (Exception ex)
                {
                    result[0] = "-1";
                    result[1] = "Error : " + ex.Message;
                    return result;
                }


                //Guardamos el XML generado al disco
                MemoryStream streamxml = new MemoryStream(Convert.FromBase64String(streamXmlZipBase64));
                // FileMode.Create overwrites an existing file. The buffer equals the stream
                // length, so the loop copies everything in one pass.
                using (FileStream file = new FileStream(fileName, FileMode.Create, System.IO.FileAccess.Write))
                {
                    byte[] bytes = new byte[streamxml.Length];
                    int read;
                    while ((read = streamxml.Read(bytes, 0, bytes.Length)) > 0)
                    {
                        file.Write(bytes, 0, read);
                    }

                }

                //Generando Binario del ZIP Sunat
                MemoryStream streamxml2 = new MemoryStream(Convert.FromBase64String(streamXmlZipBase64));
                // This stream holds the finished ZIP; the same bytes feed both the returned Base64
                // and the file on disk.
                MemoryStream stream = new MemoryStream();
                using (ZipFile zip = new ZipFile())
                {
                    // The single entry sits at the ZIP root under the same base name, so
                    // "F001-1.zip" contains "F001-1.xml".
                    zip.AddEntry(String.Format("{0}.xml", nameFile), streamxml2);
                    zip.Save(stream);
                    streamXmlZipBase64 = System.Convert.ToBase64String(stream.ToArray());
                }


                // The disk copy holds exactly the bytes returned in result[3].
                using (FileStream file = new FileStream(fileZipName, FileMode.Create, System.IO.FileAccess.Write))
                {
                    byte[] bytes = stream.ToArray();
                    file.Write(bytes, 0, bytes.Length);
                }


                //Limpiando Variables
                streamxml2.Close();
                stream.Close();

                //Resultado Final
                result[1] = fileName;
                result[2] = fileZipName;
                result[3] = streamXmlZipBase64;

            }
            catch (InvalidCastException ex)
            {
                // These outer catches handle failures after signing, for example while writing the
                // ZIP. In that case the signed XML may already be on disk when -1 is returned.
                result[0] = "-1";
                result[1] = "Error : " + ex.Message;
                return result;

            }
            catch (FileNotFoundException ex)
            {
                result[0] = "-1";
                result[1] = "Error : " + ex.Message;
                return result;

            }
            catch (IOException ex)
            {
                result[0] = "-1";
                result[1] = "Error : " + ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result[0] = "-1";
                result[1] = "Error : " + ex.Message;
                return result;

            }
         
                return result;
            }

            /// <summary>
            /// Writes the Base64 ZIP to fileZip and extracts its entries next to it. It then loads
            /// the XML whose path is fileZip with ".zip" replaced by ".xml", and returns one
            /// "name:text" line for each child of the Response element.
            /// </summary>
            public string RespuestaSunat(string fileZip, string base64String)
            {

                // Replace is case-sensitive and acts on every occurrence, so the path must use
                // lowercase ".zip", and the extracted entry must have the resulting name.
                string fileXML = fileZip.Replace(".zip", ".xml");


            //Guardamos el ZIP proveniente de Sunat
            byte[] bytes = System.Convert.FromBase64String(base64String);
                // FileMode.Create replaces any existing file at fileZip.
                System.IO.FileStream file = new System.IO.FileStream(fileZip, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                file.Write(bytes, 0, bytes.Length);
                file.Close();

                string zipPath = System.IO.Path.GetDirectoryName(fileZip);
                // A bare file name has no directory, so the current directory is used.
                string zipFullPath = System.IO.Path.GetFullPath(String.IsNullOrEmpty(zipPath) ? "." : zipPath);
                // The trailing separator keeps the prefix test below from accepting a sibling
                // folder, for example "C:\out2\x.xml" against "C:\out".
                if (!zipFullPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    zipFullPath += System.IO.Path.DirectorySeparatorChar;
                }
                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(fileZip))
                {
                    foreach (Ionic.Zip.ZipEntry e in zip)
                    {
                        string entryFullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(zipFullPath, e.FileName));
                        // Entries whose resolved path leaves the ZIP's folder, through ".." or an
                        // absolute name, are skipped and not extracted.
                        if (!entryFullPath.StartsWith(zipFullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Existing files with the same names are overwritten without prompting.
                        e.Extract(zipFullPath, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                    }
                }


                //Procesando.............
                var _resultado = "";
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                // There is no catch in this method, so a missing or malformed XML file throws to
                // the caller.
                document.Load(fileXML);
                XmlNamespaceManager nsmgr1 = new XmlNamespaceManager(document.NameTable);
                nsmgr1.AddNamespace("ar", "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2");
                // The root is found only when the document element is ApplicationResponse in that
                // namespace; otherwise the method returns the empty string.
                XmlNode root = document.SelectSingleNode("ar:ApplicationResponse", nsmgr1);

                // This second manager shares the document's name table and defines only the "cac"
                // prefix, which the two queries below use.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(document.NameTable);
                nsmgr.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");

                if (root != null)
                {
                    XmlNode DocumentResponse = root.SelectSingleNode("cac:DocumentResponse", nsmgr);
                    XmlNode header = DocumentResponse.SelectSingleNode("cac:Response", nsmgr);

                    // Name keeps the prefix, so a child such as cbc:ResponseCode holding 0 adds
                    // "cbc:ResponseCode:0" and a newline.
                    foreach (XmlNode childNode in header)
                    {
                        _resultado += childNode.Name + ":" + childNode.InnerText + "\n";
                    }

                }

                return _resultado;
            }

            public string ConexionSunat()
            {
                string _result = "";
                return _result;
            }

            //Picado de SHA256 para la Presentación Impresa
            public string GetChecksum(string file)
            {
                // Nothing is caught here, so a file that cannot be opened throws to the caller.
                string _result = "";

            using (FileStream stream = File.OpenRead(file))
                {
                    SHA256Managed sha = new SHA256Managed();
                    byte[] checksum = sha.ComputeHash(stream);
                    // BitConverter gives uppercase bytes joined by dashes, such as "3F-A0";
                    // removing the dashes leaves 64 uppercase hex characters.
                    _result = BitConverter.ToString(checksum).Replace("-", String.Empty);
                }

                return _result;
            }

            /// <summary>
            /// Posts an OAuth password grant as form fields to url and returns the access_token
            /// value from the JSON reply, or "ERROR TOKEN: " followed by the message.
            /// </summary>
            public string SunatTokenGuia(string url , string clientId ,string clientKey ,string userName , string passWord)
        {
            string _result = "";

            // The TLS setting made inside this block applies to the whole process, not only to
            // this request.
            try

            {
                //Forzamos uso de TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                //Instanciamos el WebClient
                var client = new System.Net.WebClient();
                var method = "POST";
                // The scope is fixed here rather than passed in.
                var scope = "https://api-cpe.sunat.gob.pe";

                var dataToSend = new System.Collections.Specialized.NameValueCollection();

                dataToSend.Add("grant_type", "password");
                dataToSend.Add("scope", scope);
                dataToSend.Add("client_id", clientId);
                dataToSend.Add("client_secret", clientKey);
                dataToSend.Add("username", userName);
                dataToSend.Add("password", passWord);

                // UploadValues sends the fields form-urlencoded. A non-success HTTP status throws
                // WebException, which the catch below turns into the error text.
                var response = client.UploadValues(url, method, dataToSend);
                var responseString = System.Text.Encoding.UTF8.GetString(response);

                var dataresult = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(responseString);
                // A reply without access_token throws KeyNotFoundException, which is also reported
                // through the catch.
                _result = dataresult["access_token"];

            }
            catch (Exception ex)
            {

                _result = "ERROR TOKEN: " + ex.Message;

            }

            return _result;
            }

        }
}
