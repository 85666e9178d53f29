// The SMS job, against the GSM modem stand-in (stubs/gsm-modem.py on a pty, stubs/modemlines.c preloaded).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace goNETNotify.Tests
{
    /// <summary>
    /// Each test gets its own modem process, device link and log, and Dispose stops the process.
    /// </summary>
    public class SmsTests : IDisposable
    {
        private readonly string strDir = clsRun.TempDir();
        private readonly string strLink;
        /// <summary>
        /// The modem script writes one line per sent message, as "number: text".
        /// </summary>
        private readonly string strLog;
        private readonly Process objModem;

        public SmsTests()
        {
            strLink = Path.Combine(strDir, "ttyGSM0");
            strLog = Path.Combine(strDir, "sms.log");
            // The link only exists once the script has created it, so its presence is the
            // readiness check.
            objModem = clsRun.Host(() => File.Exists(strLink), "python3", Path.Combine(clsRun.strOutDir, "gsm-modem.py"), strLink, strLog);
        }

        public void Dispose()
        {
            objModem.Kill();
            objModem.WaitForExit();
        }

        private string[] SentMessages()
        {
            // Returns an empty array until the first message creates the log.
            return File.Exists(strLog) ? File.ReadAllLines(strLog) : new string[0];
        }

        [Fact]
        public void SendsTextWithDefaultTimeoutAndBaud()
        {
            // Timeout and baud are both "0", and the test expects the program to fall back to
            // defaults.
            var objRun = clsRun.Program("SMS", strLink, "+15551234567", "0", "0", "LimitTo140", "Disk C: is 95% full", "NONE");
            Assert.Equal(0, objRun.intExitCode);
            Assert.Contains("SMS message was sent successfully ...", objRun.strOutput);
            Assert.Equal(new[] { "+15551234567: Disk C: is 95% full" }, SentMessages());
        }

        [Fact]
        public void LongTextIsCutOrSplitAt140()
        {
            // 300 letters cycling A to Z; the character at index 26 is 'A' again.
            string strText = string.Concat(Enumerable.Range(0, 300).Select(i => (char)('A' + i % 26)));

            Assert.Equal(0, clsRun.Program("SMS", strLink, "+1555", "2000", "0", "LimitTo140", strText, "NONE").intExitCode);
            // LimitTo140 keeps only the first 140 characters and sends a single message.
            Assert.Equal(new[] { "+1555: " + strText.Substring(0, 140) }, SentMessages());

            Assert.Equal(0, clsRun.Program("SMS", strLink, "+1666", "2000", "0", "IgnoreLimitTo140", strText, "NONE").intExitCode);
            // IgnoreLimitTo140 splits 300 characters into 140, 140 and 20. Skip(1) drops the line
            // left in the shared log by the previous run.
            Assert.Equal(new[] { "+1666: " + strText.Substring(0, 140), "+1666: " + strText.Substring(140, 140), "+1666: " + strText.Substring(280) },
                         SentMessages().Skip(1));
        }

        [Fact]
        public void MissingPortFailsIntoErrorFile()
        {
            string strErrorFile = Path.Combine(strDir, "error.txt");
            // No device exists at this path.
            var objRun = clsRun.Program("SMS", Path.Combine(strDir, "ttyNone"), "+15551234567", "0", "0", "LimitTo140", "Disk C: is 95% full", strErrorFile);
            Assert.Equal(99, objRun.intExitCode);
            Assert.Contains("Error: Error processing SMS.", objRun.strOutput);
            Assert.StartsWith("Error: Error processing SMS.", File.ReadAllText(strErrorFile));
            // Nothing may reach the modem when the port cannot be opened.
            Assert.Empty(SentMessages());
        }
    } // SmsTests
} // namespace
