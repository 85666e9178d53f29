/*
 * Sends one notification, either an SMS through a serial GSM modem or an e-mail over SMTP, and
 * reports the outcome as the process exit code. Main first checks args[0] for the ListSerialPorts
 * and /verify commands. Otherwise it picks SMS or e-mail from args[0] and the argument count, then
 * passes the whole args array to ProcessSMSRequest or ProcessSMTPRequest. Near their start, both
 * handlers truncate an optional error file named by an argument. They then do the work through
 * clsSMS or clsSMTP, and on failure print the usage and report through WriteOutError. The
 * handler's return value becomes Environment.ExitCode.
 */
using System;
using System.Net.Mail;
using System.Net.Mime;
using System.IO.Ports;
using System.IO;

namespace goNETNotify
{
    class Program
    {
        // constants
        private const int cPARM_LENGTH_SMS = 8;
        /// <summary>
        /// Both e-mail counts include args[0]. The file form is args[0] plus To, From, FILE, the
        /// file name and the error file. The direct form is args[0] plus eleven values ending with
        /// the error file.
        /// </summary>
        private const int cPARM_LENGTH_SMTP_FILE = 6;
        private const int cPARM_LENGTH_SMTP_DIRECT = 12;

        /// <summary>
        /// Exit codes set for the caller: 0 is success, 96 a /verify failure, 97 an attachment that
        /// could not be added, 98 bad or unreadable parameters, and 99 a failed send.
        /// </summary>
        private const int cERROR_OK = 0;
        private const int cERROR_VERIFY = 96;
        private const int cERROR_ATTACH = 97;
        private const int cERROR_PARAM = 98;
        private const int cERROR_SEND = 99;

        /// <summary>
        /// Used when the SMS timeout (in milliseconds) or baud-rate argument is 0 or is not a whole
        /// number.
        /// </summary>
        private const int cDEFAULT_TIMEOUT = 10000;
        private const int cDEFAULT_BAUDRATE = 9600;



        /// <summary>
        /// Only argument checking runs inside the try. Any exception there is reported as missing
        /// parameters with code 98, most often the IndexOutOfRangeException from args[0] when no
        /// arguments are given.
        /// </summary>
        static void Main(string[] args)
        {

            bool blnIsSMS = false;
            int intErrCode = cERROR_OK;

            Console.WriteLine("Sentry-go Net-Notify Utility, v1.0");
            Console.WriteLine("Reading parameters ...");

            // get the command line and check the length
            // if it is empty then display the help information

            try
            {
                // Commands are compared after ToLower, so LISTSERIALPORTS, ListSerialPorts and SMS
                // in any case all match.
                if (args[0].ToLower() == "listserialports")
                {
                    // list serial ports and then exit
                    clsSMS objSMS = new clsSMS();
                    objSMS.ListSerialPorts();
                    // The exit code is 0 whether or not any ports were found, because the bool
                    // from ListSerialPorts is not used.
                    System.Environment.ExitCode = cERROR_OK;
                    return;
                }

                else if (args[0].ToLower() == "/verify")
                {
                    // checks that we have the required dependencies

                    // first the SMTP/E-mail dependencies
                    try
                    {
                        // Constructing these objects only checks that the mail and serial-port
                        // types can be created here. Nothing is sent and no port is opened, and
                        // any exception gives code 96.
                        MailMessage objMsg = new MailMessage();
                        SmtpClient objSMTP = new SmtpClient();

                        clsSMS objSMS = new clsSMS();
                        SerialPort objSP = new SerialPort();
                    }
                    catch (Exception)
                    {
                        System.Environment.ExitCode = cERROR_VERIFY;
                        return;
                    }

                    System.Environment.ExitCode = cERROR_OK;
                    return;
                }



                // modified goNETNotify v6.4 - check for SMS or SMTP
                else if (args[0].ToLower() == "sms")
                {
                    blnIsSMS = true;
                    // SMS needs exactly 8 arguments: the keyword, port, phone number, timeout,
                    // baud rate, limit flag, message text and error file.
                    if (args.Length != cPARM_LENGTH_SMS)
                    {
                        DisplayHelp();
                        Console.WriteLine("Incorrect parameters supplied ...");
                        System.Environment.ExitCode = cERROR_PARAM;
                        return;
                    }
                }
                else if ((args.Length != cPARM_LENGTH_SMTP_FILE) && (args.Length != cPARM_LENGTH_SMTP_DIRECT))
                {
                    // Any first argument other than the commands above is taken as e-mail, and
                    // args[0] itself is not checked further. Only the 6-argument file form and the
                    // 12-argument direct form are accepted.
                    DisplayHelp();
                    Console.WriteLine("Incorrect parameters supplied ...");
                    System.Environment.ExitCode = cERROR_PARAM;
                    return;
                }
            }


            catch
            {
                DisplayHelp();
                Console.WriteLine("No parameters were passed ...");
                System.Environment.ExitCode = cERROR_PARAM;
                return;
            }


            // process the input

            if (blnIsSMS)
            {
                // Each handler does its own console and error-file reporting and returns one of
                // the exit codes above.
                intErrCode = ProcessSMSRequest(args);
            }
            else
            {
                intErrCode = ProcessSMTPRequest(args);
            }

            System.Environment.ExitCode = intErrCode;



        } // main



        /// <summary>
        /// Gathers the mail settings from the argument list or from a settings file, then builds,
        /// fills and sends the message through clsSMTP. It returns 98, 97 or 99 for the first stage
        /// that fails, or 0. The fixed array holds at most 10 attachment paths.
        /// </summary>
        private static int ProcessSMTPRequest(string[] args)
        {
            // local vars
            string strErrorFile = "";
            string[] strAttachment = new string[10];
            string strTo = "";
            string strFrom = "";
            string strSubject = "";
            string strMessage = "";
            string strServer = "";
            string strUser = "";
            string strPassword = "";
            string strSecurityType = "";
            string strEmailType = "";
            int intPort;
            int intNumberAttachments = 0;
            int i = 0;

            // if we have a file name then get the required information from the file
            try
            {
               // In both e-mail forms args[1] is the To address and args[2] the From address.
               strTo = args[1].ToString();
               strFrom = args[2].ToString();

               // check for error file as this may fail (the last argument in both forms)
               if (args[args.Length - 1].ToLower().ToString() != "none")
               {
                   // The error file is the last argument in both forms, args[5] or args[11]. NONE
                   // in any case leaves strErrorFile empty, so nothing is written to disk.
                   strErrorFile = args[args.Length - 1].ToString().Trim();

                   if (strErrorFile.Length > 0)
                   {
                       // clear the error file

                       StreamWriter objWriter;
                       // Opening with append false creates or empties the file, so it only holds
                       // output from this run. A bad path throws here and is reported as a
                       // parameter error.
                       objWriter = new StreamWriter(strErrorFile, false);
                       objWriter.Close();
                   }
               }

               // if there is file present then get the fields from that file
               if (args.Length == cPARM_LENGTH_SMTP_FILE)
                {

                    // In the 6-argument form the fourth argument must be FILE in any case;
                    // anything else returns 98.
                    if (args[3].ToLower().ToString() != "file")
                    {
                        DisplayHelp();
                        Console.WriteLine("Incorrect no. parameters specified ...");
                        return cERROR_PARAM;
                    }

                    
                    StreamReader objReader;
                    // args[4] names the settings file. A missing file throws and the outer catch
                    // returns 98.
                    objReader = File.OpenText(args[4].ToString());

                    // List of max 10 attachments
                    string strLine = "";

                    do
                    {
                        // ReadLine returns null at end of file, so a file that ends before all
                        // fields are read makes Trim throw, and the method returns 98. The same
                        // holds for every later ReadLine.
                        strLine = objReader.ReadLine();
                        strLine = strLine.Trim();

                        // The first line that is shorter than 7 characters or does not start with
                        // ATTACH: (any case) ends the loop and is kept as the server. For example,
                        // 'attach: c:\log.txt' yields the path 'c:\log.txt' after Substring(7) and
                        // Trim.
                        if (strLine.Length < 7 || strLine.Substring(0, 7).ToUpper() != "ATTACH:")
                        {
                            break;
                        }

                        // limit = 10
                        // if we encounter 10 attachments then write out the fact that we are ignoring it to the error file
                        // otherwise the error maximum could cause an overflow and a crash
                        // modification 22/11/12 this would ignore the e-mail much earlier

                        if (intNumberAttachments >= 10)
                        {
                            // An 11th or later ATTACH line is skipped with a warning. The loop
                            // keeps reading, so the server line that follows is still found.
                            Console.WriteLine("Warning: No. attachments exceeds 10. The file " + strLine.Substring(7) + " will be ignored");
                            if (strErrorFile.Length > 0)
                            {
                                StreamWriter objWriter;
                                // Append mode, so each skipped file adds its own line after the
                                // truncation done above.
                                objWriter = new StreamWriter(strErrorFile, true);
                                objWriter.WriteLine("Warning: No. attachments exceeds 10. The file " + strLine.Substring(7) + " will be ignored");
                                objWriter.Close();
                            }
                        }
                        else
                        {
                            strAttachment[intNumberAttachments] = strLine.Substring(7).Trim();
                            intNumberAttachments++;
                        }


                    } while (true);

                    // strLine still holds the trimmed line that ended the attachment loop.
                    strServer = strLine.Trim();


                    // port
                    strLine = objReader.ReadLine();
                    strLine = strLine.Trim();
                    // A non-numeric port makes int.Parse throw, which the outer catch turns into
                    // code 98.
                    intPort = int.Parse(strLine);

                    // security type: SSL | SSL-CERT | TLS | TLS-CERT | NOSSL
                    strLine = objReader.ReadLine();
                    strLine = strLine.Trim();

                    strSecurityType = strLine;

                    // user | DEFAULT | NONE
                    strLine = objReader.ReadLine();
                    strLine = strLine.Trim();
                    strUser = strLine;

                    // password
                    strLine = objReader.ReadLine();
                    strLine = strLine.Trim();
                    strPassword = strLine;

                    // text | HTML
                    strLine = objReader.ReadLine();
                    strLine = strLine.Trim();
                    strEmailType = strLine;

                    // subject
                    strLine = objReader.ReadLine();
                    strLine = strLine.Trim();
                    strSubject = strLine;

                    // A blank subject line is replaced by a fixed default title.
                    if (strSubject.Length == 0)
                    {
                        strSubject = "Sentry-go Generated Title";
                    }

                    // message text


                    strLine = objReader.ReadToEnd();
                    // ReadToEnd takes all remaining lines, so the body may span several lines. For
                    // HTML mail this text is a file path that CreateEmail opens.
                    strLine = strLine.Trim();

                    strMessage = strLine;

                    if (strMessage.Length == 0)
                        strMessage = "Sentry-go Generated Message";


                }
                else
                {
                    // command line based
                    // e-mail from the command line we will assume the text is all on one line. Input file allows seperate lines

                    // email type, subject, text, server, port, security, user, password, error

                    strEmailType = args[3].ToString();
                    // In the direct form the values sit at fixed positions 3 to 10 and no
                    // attachments are possible. Unlike the file form, an empty subject or body is
                    // passed through unchanged.
                    strSubject = args[4].ToString();
                    strMessage = args[5].ToString();
                    strServer = args[6].ToString();
                    // A non-numeric port throws here and returns 98.
                    intPort = int.Parse(args[7].ToString());
                    strSecurityType = args[8].ToString();
                    strUser = args[9].ToString();
                    strPassword = args[10].ToString();


                }




            }
            catch (Exception ex)
            {
                DisplayHelp();
                // Every failure while reading arguments or the settings file ends here with code
                // 98.
                WriteOutError(strErrorFile, "Error processing SMTP request.", ex);
                return cERROR_PARAM;
            }

            clsSMTP SMTP = new clsSMTP();
            MailMessage MailMsg;

            // Only 'html' in any case selects HTML, and strMessage is then treated as the path of
            // a file holding the HTML body. Any other type, such as TEXT, sends strMessage as
            // plain text.
            if (strEmailType.ToLower() == "html")
            {
                MailMsg = SMTP.CreateEmail(true, strTo, strFrom, strSubject, strMessage, true);
            }
            else
            {
                MailMsg = SMTP.CreateEmail(false, strTo, strFrom, strSubject, strMessage, true);
            }

            // add the attachments
            try
            {
                // Attachments are added in the order they were listed. The first one that throws
                // stops the loop, and the mail is not sent.
                for (i = 0; i < intNumberAttachments; i++)
                {
                    SMTP.AddAttachment(MailMsg, strAttachment[i].ToString(), true);
                }
            }
            catch (Exception ex)
            {
                DisplayHelp();
                // i still holds the index of the attachment that threw, so the message names that
                // file.
                WriteOutError(strErrorFile, "Warning: Cannot attach file " + strAttachment[i].ToString() + ". The file will be ignored.", ex);
                return cERROR_ATTACH;
            }

            // send the email
            try
            {
                // SendEmail interprets the security keyword and the user value. DEFAULT uses the
                // process's default credentials and NONE sends no login.
                SMTP.SendEmail(MailMsg, strServer, intPort, strUser, strPassword, strSecurityType, true);
            }
            catch (Exception ex)
            {
                DisplayHelp();
                WriteOutError(strErrorFile, "Error sending e-mail.", ex);
                Console.WriteLine(ex.Message);
                return cERROR_SEND;
            }

            // successfull completion
            return cERROR_OK;

        } // Process SMTP Request

        /// <summary>
        /// Reads the SMS arguments, opens the modem port through clsSMS, sends the text as one or
        /// more pieces of up to 140 characters, and closes the port. Any exception inside the try,
        /// from the error file to the modem, returns 99.
        /// </summary>
        private static int ProcessSMSRequest(string[] args)
        {
            SerialPort objSP;
            string strErrorFile = "";
            // Stays true unless args[5] is IgnoreLimitTo140. It decides whether text beyond the
            // first 140 characters is sent.
            bool blnLimitTo140 = true;
            int intTimeout = 0;
            int intBaudRate = 0;

            try
            {
                // error file - delete it and don't write to it if the parm = none
                // else we record all errors to this file

                if (args[7].ToLower().ToString() != "none")
                {
                    strErrorFile = args[7].ToString();
                    if (strErrorFile.Length > 0)
                    {
                        // clear the error file

                        StreamWriter objWriter;
                        objWriter = new StreamWriter(strErrorFile, false);
                        objWriter.Close();
                    }
                }

                clsSMS objSMS = new clsSMS();

                // set the timeout

                try
                {
                    // A timeout of 0, or one that is not an integer, falls back to 10000 ms. For
                    // example, 'abc' throws, becomes 0 and then 10000.
                    intTimeout = int.Parse(args[3].ToString());
                }
                catch
                {
                    intTimeout = 0;
                }

                if (intTimeout == 0)
                {
                    intTimeout = cDEFAULT_TIMEOUT;
                }

                // set the baudrate

                try
                {
                    // The baud rate follows the same rule, falling back to 9600.
                    intBaudRate = int.Parse(args[4].ToString());
                }
                catch
                {
                    intBaudRate = 0;
                }

                if (intBaudRate == 0)
                {
                    intBaudRate = cDEFAULT_BAUDRATE;
                }

                // Any value other than IgnoreLimitTo140 (any case) keeps the limit on, not only
                // LimitTo140.
                if (args[5].ToString().ToLower() == "ignorelimitto140")
                {
                    blnLimitTo140 = false;
                }

                // args[1] is the port name, for example COM3. The one open port is reused for
                // every piece and closed once after the last.
                objSP = objSMS.OpenPort(args[1].ToString(), intBaudRate, intTimeout);

                // changed 24/10/2012 to allow for more than 140 chars to be delivered
                // process is to split the message at 140 chars then send serially
                // Note SMS character limit is still 160 so these will all be sent seperately
                // resulting in 1 SMS being sent at 140 chars per message

                if (args[6].ToString().Length <= 140)
                {
                    // Text of up to 140 characters goes out in a single SendTextMessage call, with
                    // args[2] as the target number.
                    objSMS.SendTextMessage(objSP, args[1].ToString(), intTimeout, args[2].ToString(), args[6].ToString(), true);
                }
                else
                {
                    // Longer text is cut into 140-character pieces starting at intPosInArray. With
                    // IgnoreLimitTo140, a 300-character text is sent as pieces at 0, 140 and 280
                    // of 140, 140 and 20 characters, and the loop stops when the position reaches
                    // 420. With the limit on, the while condition is false after the first pass,
                    // so only the first 140 characters are sent.
                    string strCompleteMessage = args[6].ToString();
                    string strMessageToSend = "";
                    int intPosInArray = 0;

                    do
                    {

                        // no more messages left
                        if (intPosInArray >= strCompleteMessage.Length)
                        {
                            break;
                        }

                        // last message left
                        if (strCompleteMessage.Substring(intPosInArray).Length > 140)
                        {
                            strMessageToSend = strCompleteMessage.Substring(intPosInArray, 140) + char.ConvertFromUtf32(26) + "\r";
                        }
                        else
                        {
                            strMessageToSend = strCompleteMessage.Substring(intPosInArray) + char.ConvertFromUtf32(26) + "\r";
                        }

                        objSMS.SendTextMessage(objSP, args[1].ToString(), intTimeout, args[2].ToString(), strMessageToSend, true);
                        intPosInArray = (intPosInArray + 140);

                    } while (blnLimitTo140 == false);

                }

                objSMS.ClosePort(objSP);

                Console.WriteLine("SMS message was sent successfully ...");
                return cERROR_OK;
            }
            catch (Exception ex)
            {
                DisplayHelp();
                // When args[7] was NONE the file name is empty, so WriteOutError prints to the
                // console only.
                WriteOutError(strErrorFile, "Error processing SMS.", ex);
                Console.WriteLine(ex.Message);
                return cERROR_SEND;
            }


        } // ProcessSMSRequest



        /// <summary>
        /// Prints the argument layout for every mode. Each error exit calls it first, so the usage
        /// appears above the error text.
        /// </summary>
        private static void DisplayHelp()
        {
            Console.WriteLine("Usage: goNETNotify SMS | EMAIL\n" +
"\n" +
"       For SMS ...\n" +
"\n" +
"                   COM[n]\n" +
"                   [Target Phone/Cell Number]\n" +
"                   [0 | Timeout in milliseconds]\n" +
"                   [0 | Baud Rate]\n" +
"                   [LimitTo140 | IgnoreLimitTo140]\n" +
"                   [Message Text]\n" +
"                   [Error File] | NONE\n" +
"\n" +
"       For e-mail (command line) ...\n" +
"\n" +
"                   [To]\n" +
"                   [From]\n" +
"                   [E-mail type: TEXT | HTML]\n" +
"                   [Subject]\n" +
"                   [Text]\n" +
"                   [Server]\n" +
"                   [Port No]\n" +
"                   [Security type: SSL | SSL-CERT | TLS | TLS-CERT | NOSSL]\n" +
"                   [User] | DEFAULT | NONE\n" +
"                   [Password] | DEFAULT | NONE\n" +
"                   [Error File] | NONE\n" +
"\n" +
"       For e-mail (via input file) ...\n" +
"\n" +
"                   [To]\n" +
"                   [From]\n" +
"                   FILE\n" +
"                   [FILENAME]\n" +
"                   [Error File] | NONE\n" +
"\n" +
"       where the file in [FILENAME] contains ...\n" +
"\n" +
"                   [ATTACH: <Filename1>]\n" +
"                   [ATTACH: <Filename2>]\n" +
"                   [ATTACH: <FilenameN>]\n" +
"                   [Server]\n" +
"                   [Port No]\n" +
"                   [Security type: SSL | SSL-CERT | TLS | TLS-CERT | NOSSL]\n" +
"                   [User] | DEFAULT | NONE\n" +
"                   [Password] | DEFAULT | NONE\n" +
"                   [E-mail type: TEXT | HTML]\n" +
"                   [Subject]\n" +
"                   [Text]\n" +
"\n" +
"       goNETNotify ListSerialPorts\n" +
"\n" +
                              "");
        } // Help

        /// <summary>
        /// Prints the message, and if a file is named, writes one line holding the message, the
        /// exception text and any inner exception text. Append false replaces anything written to
        /// the file earlier in the run.
        /// </summary>
        private static void WriteOutError(string strErrorFile, string strErrorMessage, Exception ex)
        {
            // write the error to the file and the command line
            Console.WriteLine("Error: " + strErrorMessage);

            if (strErrorFile.Length > 0)
            {
                StreamWriter objWriter;
                objWriter = new StreamWriter(strErrorFile, false);
                if (ex.InnerException != null)
                {
                    objWriter.WriteLine("Error: " + strErrorMessage + " " + ex.Message + " -- " + ex.InnerException.Message);
                }
                else
                {
                    objWriter.WriteLine("Error: " + strErrorMessage + " " + ex.Message);
                }
                objWriter.Close();
            }
        }

    } // program
} // namespace
