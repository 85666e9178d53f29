// The e-mail jobs, against a real SMTP server: Debian's aiosmtpd, saving each mail as a file in DIR/new.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace goNETNotify.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary directory,
    /// port and server, and Dispose stops that server afterwards.
    /// </summary>
    public class EmailTests : IDisposable
    {
        /// <summary>
        /// Holds the input files, the error file and the mailbox, which the server writes under the
        /// "mail" subfolder.
        /// </summary>
        private readonly string strDir = clsRun.TempDir();
        /// <summary>
        /// No server listens on this port until StartServer runs, and FailuresGoToErrorFile relies
        /// on that to make sending fail.
        /// </summary>
        private readonly int intPort = clsRun.FreePort();
        /// <summary>
        /// Stays null in tests that never call StartServer, which is why Dispose uses ?. on it.
        /// </summary>
        private Process objServer;

        // start aiosmtpd on intPort (with STARTTLS where a certificate is given)
        private void StartServer(params string[] strTls)
        {
            // Any TLS arguments are placed after the listen address and before the Mailbox
            // handler, which stores each received mail under strDir/mail.
            string[] strArgs = new[] { "-m", "aiosmtpd", "-n", "-l", "127.0.0.1:" + intPort }
                .Concat(strTls).Concat(new[] { "-c", "aiosmtpd.handlers.Mailbox", Path.Combine(strDir, "mail") }).ToArray();
            // Readiness is a plain TCP connect that succeeds once aiosmtpd accepts connections; a
            // refused connect throws SocketException and counts as not ready. Host polls every 50
            // ms and gives up after 400 tries or if python3 exits.
            objServer = clsRun.Host(() => { try { new TcpClient("127.0.0.1", intPort).Dispose(); return true; } catch (SocketException) { return false; } },
                                    "/usr/bin/python3", strArgs);
        }

        public void Dispose()
        {
            // Kill first, then wait, so the process is gone before the instance is dropped.
            objServer?.Kill();
            objServer?.WaitForExit();
        }

        /// <summary>
        /// Returns the text of every delivered mail, in no particular order. It returns an empty
        /// array before the first delivery, because the directory does not exist yet.
        /// </summary>
        private string[] Mails()
        {
            string strNew = Path.Combine(strDir, "mail", "new");
            return Directory.Exists(strNew) ? Directory.GetFiles(strNew).Select(File.ReadAllText).ToArray() : new string[0];
        }

        /// <summary>
        /// Returns the full path, so the result can be passed straight to the program as an
        /// argument.
        /// </summary>
        private string WriteFile(string strName, string strText)
        {
            string strPath = Path.Combine(strDir, strName);
            File.WriteAllText(strPath, strText);
            return strPath;
        }

        // an input file's lines after the attachments, up to the subject
        private string ServerLines()
        {
            // The fixed lines are host, port, security and two NONE fields, then the TEXT type.
            // The trailing newline lets the subject line follow directly; with port 40123 the
            // result ends "40123\nNOSSL\nNONE\nNONE\nTEXT\n".
            return "127.0.0.1\n" + intPort + "\nNOSSL\nNONE\nNONE\nTEXT\n";
        }

        /// <summary>
        /// Builds the twelve-argument command line. The second argument ends up in the To header,
        /// the third in From, then type, subject, text, host, port, security, two NONE fields and
        /// the error file.
        /// </summary>
        private string[] CommandLine(string strType, string strText, string strSecurity, string strErrorFile = "NONE")
        {
            return new[] { "EMAIL", "ops@example.com", "sentry@example.com", strType, "Disk alert", strText,
                           "127.0.0.1", intPort.ToString(), strSecurity, "NONE", "NONE", strErrorFile };
        }

        /// <summary>
        /// Builds the six-argument FILE form, where everything past the addresses is read from
        /// strInput.
        /// </summary>
        private string[] FileForm(string strInput, string strErrorFile)
        {
            return new[] { "EMAIL", "ops@example.com", "sentry@example.com", "FILE", strInput, strErrorFile };
        }

        [Fact]
        public void SendsTextAndHtmlFromCommandLine()
        {
            StartServer();
            var objRun = clsRun.Program(CommandLine("TEXT", "Disk C: is 95% full", "NOSSL"));
            Assert.Equal(0, objRun.intExitCode);
            Assert.Contains("Message sent successfully ...", objRun.strOutput);

            string strHtml = "<html><body><h1>Disk C: is 95% full</h1></body></html>";
            // For HTML the text argument is a file path, and the mail body must be that file's
            // contents.
            Assert.Equal(0, clsRun.Program(CommandLine("HTML", WriteFile("alert.html", strHtml), "NOSSL")).intExitCode);

            string[] strMails = Mails();
            // The Mailbox handler keeps every mail, so both runs show up.
            Assert.Equal(2, strMails.Length);
            // Assert.Single with a predicate both finds the text/plain mail and fails if more than
            // one mail matches.
            string strText = Assert.Single(strMails, strMail => strMail.Contains("Content-Type: text/plain"));
            foreach (string strHeader in new[] { "To: ops@example.com", "From: sentry@example.com", "Subject: Disk alert" })
            {
                // Appending "\n" checks that each header value ends exactly there, so it cannot
                // just be the start of a longer value.
                Assert.Contains(strHeader + "\n", strText);
            }
            // The blank line separates headers from body, so this checks that the body starts with
            // the text.
            Assert.Contains("\n\nDisk C: is 95% full", strText);

            string strHtmlMail = Assert.Single(strMails, strMail => strMail.Contains("Content-Type: text/html"));
            Assert.Contains("\n\n" + strHtml, strHtmlMail);
        }

        [Fact]
        public void SendsFromInputFileWithAttachments()
        {
            StartServer();
            // One keyword is upper case and one lower case, so both spellings must be accepted as
            // attachment lines.
            string strAttachments = "ATTACH: " + WriteFile("disk.log", "C: 95%") + "\n" + "attach: " + WriteFile("cpu.log", "99%") + "\n";
            // The single empty line after the server lines gives an empty subject and no body, and
            // the program must fill in the default title and message checked below.
            string strInput = WriteFile("mail.txt", strAttachments + ServerLines() + "\n");
            string strErrorFile = WriteFile("error.txt", "old error");

            Assert.Equal(0, clsRun.Program(FileForm(strInput, strErrorFile)).intExitCode);
            Assert.Equal("", File.ReadAllText(strErrorFile));
            string strMail = Assert.Single(Mails());
            Assert.Contains("name=disk.log", strMail);
            Assert.Contains("name=cpu.log", strMail);
            Assert.Contains("Subject: Sentry-go Generated Title\n", strMail);
            Assert.Contains("Sentry-go Generated Message", strMail);

            // at most 10 attachments: the eleventh is ignored, with a warning in the error file
            string strEleven = string.Concat(Enumerable.Range(0, 11).Select(i => "ATTACH: " + WriteFile("file" + i + ".log", "x") + "\n"));
            // Rewrites the input with eleven attachments, file0.log to file10.log, plus a subject
            // and body.
            File.WriteAllText(strInput, strEleven + ServerLines() + "Disk alert\nDisk C: is 95% full\n");
            Assert.Equal(0, clsRun.Program(FileForm(strInput, strErrorFile)).intExitCode);
            // The doubled space after "The file" is part of the expected text.
            Assert.Contains("The file  " + Path.Combine(strDir, "file10.log") + " will be ignored", File.ReadAllText(strErrorFile));
            // The mailbox now holds two mails, so the predicate picks this run's mail.
            strMail = Assert.Single(Mails(), strMail => strMail.Contains("name=file9.log"));
            Assert.DoesNotContain("name=file10.log", strMail);
        }

        [Fact]
        public void FailuresGoToErrorFile()
        {
            // an attachment that does not exist: exit 97 (no server is needed for that)
            string strInput = WriteFile("mail.txt", "ATTACH: " + Path.Combine(strDir, "missing.log") + "\n" + ServerLines() + "Disk alert\nDisk C: is 95% full\n");
            // The file is not created beforehand; the program must create it.
            string strErrorFile = Path.Combine(strDir, "error.txt");
            // The missing attachment must stop the run before any connection is tried.
            Assert.Equal(97, clsRun.Program(FileForm(strInput, strErrorFile)).intExitCode);
            Assert.Contains("Warning: Cannot attach file " + Path.Combine(strDir, "missing.log"), File.ReadAllText(strErrorFile));

            // no server on the port: exit 99
            var objRun = clsRun.Program(CommandLine("TEXT", "Disk C: is 95% full", "NOSSL", strErrorFile));
            // Nothing listens on intPort in this test, so the connection fails.
            Assert.Equal(99, objRun.intExitCode);
            Assert.Contains("Error: Error sending e-mail.", objRun.strOutput);
            // StartsWith checks that the earlier attachment warning was replaced, not added to.
            Assert.StartsWith("Error: Error sending e-mail.", File.ReadAllText(strErrorFile));
        }

        [Fact]
        public void TlsAcceptsAnyCertificateAndTlsCertValidatesIt()
        {
            string strCert = Path.Combine(strDir, "cert.pem");
            string strKey = Path.Combine(strDir, "key.pem");
            // Makes a self-signed certificate for CN=localhost, valid for one day, with an
            // unencrypted key (-nodes). The test waits for it so that both files exist before the
            // server starts.
            Process.Start("openssl", new[] { "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=localhost",
                                             "-keyout", strKey, "-out", strCert }).WaitForExit();
            StartServer("--tlscert", strCert, "--tlskey", strKey);

            // TLS must accept the self-signed certificate, and the mail is delivered.
            Assert.Equal(0, clsRun.Program(CommandLine("TEXT", "Disk C: is 95% full", "TLS")).intExitCode);
            Assert.Single(Mails());

            // TLS-CERT must reject the same certificate: exit 99, and the mail count stays at one.
            Assert.Equal(99, clsRun.Program(CommandLine("TEXT", "Disk C: is 95% full", "TLS-CERT")).intExitCode);
            Assert.Single(Mails());
        }
    } // EmailTests
} // namespace
