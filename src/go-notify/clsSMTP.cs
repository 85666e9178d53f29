/*
 * Wraps System.Net.Mail to build, fill and send one e-mail for the SMTP path. CreateEmail makes
 * the MailMessage with either a plain body or HTML loaded from a file, and AddAttachment adds
 * files to it. SendEmail then configures an SmtpClient from a security keyword and a user keyword
 * and sends the message. Each method turns any failure into an ApplicationException whose message
 * starts with 'SMTP error.'
 */
using System;
using System.Net.Mail;
using System.Net;
using System.Net.Mime;
using System.IO;

public class clsSMTP
{

    /// <summary>
    /// With blnIsHTML false, strMessage is the body text. With true, it is the path of a file whose
    /// contents become a text/html alternate view.
    /// </summary>
    public MailMessage CreateEmail(bool blnIsHTML, string strTo, string strFrom, string strSubject, string strMessage, bool blnVerbose)
    {
        try
        {
            MailMessage mailMessage = new MailMessage();
            // MailAddressCollection.Add accepts a comma-separated list, so strTo can name several
            // recipients. A malformed To or From address throws and is rethrown as an SMTP error.
            mailMessage.To.Add(strTo);
            MailAddress fromAddress = new MailAddress(strFrom);
            mailMessage.From = fromAddress;
            if (!blnIsHTML)
            {
                // send a text message
                mailMessage.Subject = strSubject;
                mailMessage.Body = strMessage;
            }
            else
            {
                // read HTML in to AlternateView
                StreamReader srHTML = File.OpenText(strMessage);

                // The reader is closed in finally whether or not the read succeeds. A failure to
                // open the file is caught by the outer handler instead.
                try
                {
                    strMessage = srHTML.ReadToEnd();
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("SMTP error. Cannot read HTML content. " + ex.Message);
                }
                finally
                {
                    srHTML.Close();
                }

                mailMessage.Subject = strSubject;
                // The HTML goes into an alternate view with IsBodyHtml set, and Body is left
                // empty.
                AlternateView av = AlternateView.CreateAlternateViewFromString(strMessage, new ContentType("text/html"));
                mailMessage.IsBodyHtml = true;
                mailMessage.AlternateViews.Add(av);

            }
            return mailMessage;

        }
        catch (Exception ex)
        {
            throw new ApplicationException("SMTP error. " + ex.Message);
        }
    } // CreateEmail

    /// <summary>
    /// A missing or unreadable file makes the Attachment constructor throw, and the caller then
    /// stops with code 97.
    /// </summary>
    public bool AddAttachment(MailMessage mailMsg, string strAttachment, bool blnVerbose)
    {
        try
        {
            Attachment attachFile = new Attachment(strAttachment);
            mailMsg.Attachments.Add(attachFile);
            return true;
        }
        catch (Exception ex)
        {
            throw new ApplicationException("SMTP error. " + ex.Message);
        }
    }

    /// <summary>
    /// strSSL selects encryption: ssl, ssl-cert, tls and tls-cert in any case all set EnableSsl.
    /// Any other value, such as NOSSL, sends without encryption.
    /// </summary>
    public bool SendEmail(MailMessage mailMsg, string strServer, int intPortNo, string strUser, string strPassword, string strSSL, bool blnVerbose)
    {
        try
        {
            if (blnVerbose)
            {
                Console.WriteLine("Connecting to SMTP host " + strServer);
            }

            // create the client
            SmtpClient smtpClient = new SmtpClient(strServer, intPortNo);

            // set the authentication mode
            if (strSSL.ToLower() == "ssl")
            {
                smtpClient.EnableSsl = true;
                System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate(object s, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    return true;
                };
            }
            else if (strSSL.ToLower()== "ssl-cert")
            {
                smtpClient.EnableSsl = true;
            }
            else if (strSSL.ToLower()== "tls")
            {
                smtpClient.EnableSsl = true;
                //default validation for SSL can fail as the CLR doesn't trust the issuer authority
                //so we add some code to make server certificate validation callback always succeed
                System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate(object s, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    return true;
                };
            }
            else if (strSSL.ToLower()== "tls-cert")
            {
                smtpClient.EnableSsl = true;
            }
            else
            {
                smtpClient.EnableSsl = false;
            }

            // set the username and password
            if (strUser.ToLower() == "default")
            {
                smtpClient.UseDefaultCredentials = true;
            }
            else if (strUser.ToLower() == "none")
            {
                smtpClient.UseDefaultCredentials = false;
            }
            else
            {

                // Any other user name is paired with strPassword as explicit network credentials.
                NetworkCredential basicCredential = new NetworkCredential(strUser, strPassword);
                smtpClient.UseDefaultCredentials = false;
                smtpClient.Credentials = basicCredential;
            }

            if (blnVerbose)
            {
                Console.WriteLine("Sending mail message to " + mailMsg.To + " ...");
            }

            // Send blocks until the server accepts the message or an exception is thrown.
            smtpClient.Send(mailMsg);

            if (blnVerbose)
            {
                Console.WriteLine("Message sent successfully ...");
            }

            return true;
        
        }
        catch (Exception ex)
        {
            // An SmtpException often carries the underlying cause, such as a connection or
            // authentication failure, in InnerException, so that message is appended to the one
            // rethrown.
            string strError = ex.Message.ToString();

            if (ex.InnerException != null)
            {
                strError = strError + " " + ex.InnerException.Message.ToString();
            }

            throw new ApplicationException("SMTP error. " + strError);

        }



    } // SendEmail

} // clsSMTP
