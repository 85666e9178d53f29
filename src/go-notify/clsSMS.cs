using System;
using System.IO.Ports;
using System.Threading;

/// <summary>
/// Talks to a GSM modem on a serial port using text-mode AT commands. Each command waits for a
/// response signalled by the DataReceived event.
/// </summary>
public class clsSMS
{
    /// <summary>
    /// Set by DataReceivedFromPort and waited on by ReadResponse. It is recreated on every
    /// OpenPort, so OpenPort must run before ExecuteAT.
    /// </summary>
    public AutoResetEvent evtReceivedData;
    private static AutoResetEvent evtReadyToRead = new AutoResetEvent(false);

    public SerialPort OpenPort(string strPortName, int intBaudRate, int intTimeout)
    {
        evtReceivedData = new AutoResetEvent(false);

        SerialPort objPort = new SerialPort();

        // setup the SMS modem port
        // access it using the COM name
        objPort.PortName = strPortName;

        // baud rate - communication speed of the physical serial port
        // this is not the same as throughput which is specific to the GSM module
        objPort.BaudRate = intBaudRate;
        objPort.DataBits = 8;
        objPort.StopBits = StopBits.One;
        objPort.Parity = Parity.None;

        // wait for the GSM module to complete processing of the accepted command
        // GSM modules are typically slow
        objPort.ReadTimeout = intTimeout;
        objPort.WriteTimeout = intTimeout;

        // ISO-8859-1 maps each char from 0 to 255 to a single byte, so char 26 (Ctrl-Z) is written
        // as byte 0x1A.
        objPort.Encoding = System.Text.Encoding.GetEncoding("iso-8859-1");

        objPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedFromPort);
        objPort.Open();
        // DTR and RTS are raised only after Open.
        objPort.DtrEnable = true;
        objPort.RtsEnable = true;

        // return the initialised instance of serial port
        return objPort;

    } // OpenPort


    public void ClosePort(SerialPort objPort)
    {
        // close the requested port
        objPort.Close();

        // remove event handlers
        objPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedFromPort);

        objPort = null;
    } // ClosePort

    // call the AT command and wait for the phone to respond
    public string ExecuteAT(SerialPort objPort, string strCommand, int intTimeout, string strError)
    {
        try
        {
            // clear the port
            objPort.DiscardOutBuffer();
            // Discarding leftover input keeps the reply to an earlier command from completing this
            // command's wait.
            objPort.DiscardInBuffer();

            // modify the behaviour of the event handler that watches for incoming data on the port
            // this is used by read response to detect if the phone is sending a response
            evtReceivedData.Reset();

            // issue a command and wait for a response
            objPort.Write(strCommand + "\r");
            string strResult = ReadResponse(objPort, intTimeout);

            // Success is either the "> " prompt, which AT+CMGS gives before the message text, or
            // OK. A reply ending in ERROR stops ReadResponse and fails here.
            if (strResult.Length == 0 || ((!strResult.EndsWith("\r\n> ")) && (!strResult.EndsWith("\r\nOK\r\n"))))
            {
                throw new ApplicationException("SMS error: Command '" + strCommand + "' failed - no success message received");
            }

            // function completed successfully
            return strResult;
        }
        catch (Exception e)
        {
            // Every failure is rethrown with the caller's message, and the original kept as the
            // inner exception.
            throw new ApplicationException(strError, e);
        }

    } // ExecuteAT


    public void DataReceivedFromPort(object sender, SerialDataReceivedEventArgs e)
    {
        if (e.EventType == SerialData.Chars)
        {
            evtReceivedData.Set();
        }
    } // DataReceivedFromPort

    // keep reading from the port as the phone has not sent all the data it is going to
    // wait to see if more chars are received
    public string ReadResponse(SerialPort objPort, int intTimeout)
    {
        // receive the response from the port
        string strbuffer = string.Empty;

        // Each wait gets the full timeout, so a reply arriving in several chunks can take longer
        // than intTimeout in total. Reading stops at OK, the prompt or ERROR.
        do
        {
            // wait for the next set of bytes to be received
            // if the time expires then the response is incomplete
            if (evtReceivedData.WaitOne(intTimeout, false))
            {
                // the phone has sent some bytes
                string strTemp = objPort.ReadExisting();
                strbuffer = strbuffer + strTemp;
            }
            else
            {
                if (strbuffer.Length > 0)
                {
                    throw new ApplicationException("SMS error. Command failed. The response received was incomplete");
                }
                else
                {
                    throw new ApplicationException("SMS error. Command failed. No data was received");
                }
            }
        } while ((!strbuffer.EndsWith("\r\nOK\r\n")) && (!strbuffer.EndsWith("\r\n> ")) && (!strbuffer.EndsWith("\r\nERROR\r\n")));



        // function completed successfully
        return strbuffer;
    } // ReadResponse

    // send the requested message to the target phone number
    public bool SendTextMessage(SerialPort objPort, string strPortName, int intTimeout, string strTargetPhone,
                                 string strMessageToSend, bool blnVerbose)
    {
        bool blnSendOK = false;

        try
        {
            // Phase 1 - verify the modem is responding
            // Modification 22/07/2013 - added hex 0x1A as character
            // to end all SMS messages.
            if (blnVerbose)
            {
                System.Console.WriteLine("Verifying modem ...");
            }

            string strTempResult = ExecuteAT(objPort, "AT", intTimeout, "SMS error. No phone responded on port " + strPortName + ".");

            // Phase 2 - set the mode
            if (blnVerbose)
            {
                System.Console.WriteLine("Setting mode (text) ...");
            }

            strTempResult = ExecuteAT(objPort, "AT+CMGF=1", intTimeout, "SMS error. Modem did not accept message format request.");

            // Phase 3 - set the phone number
            if (blnVerbose)
            {
                System.Console.WriteLine("Sending target phone number ...");
            }

            string strCommand;
            strCommand = "AT+CMGS=\"" + strTargetPhone + "\"";
            strTempResult = ExecuteAT(objPort, strCommand, intTimeout, "SMS error. Modem did not accept phone number.");

            // Phase 4 - send the message (SMS termination code = ctrl-z)
            if (blnVerbose)
            {
                System.Console.WriteLine("Number OK, sending message ...");
            }

            // Ctrl-Z (char 26) ends message entry after the AT+CMGS prompt.
            strCommand = strMessageToSend + char.ConvertFromUtf32(26) + "\r";

            strTempResult = ExecuteAT(objPort, strCommand, intTimeout, "SMS error. Phone accepted number but failed to send message.");

            // if a + CMGS = -nnn is returned instead of an OK then an error message has been returned
            if (strTempResult.EndsWith("\r\nOK\r\n"))
            {
                blnSendOK = true;
            }
            else if (strTempResult.Contains("ERROR"))
            {
                strTempResult = "SMS error. The following error occured while sending the message: " + strTempResult.Trim();
                blnSendOK = false;
            }

            return blnSendOK;


        }
        catch (Exception ex)
        {
            // Rethrown as a plain Exception carrying only the message. The inner exception and the
            // specific type are not passed on to the caller.
            throw new Exception(ex.Message);
        }



    } // SendTextMessage


    private static void DataReceived(object sender, SerialDataReceivedEventArgs e)
    {

        if (e.EventType == SerialData.Chars)
        {
            evtReadyToRead.Set();
        }
    } // DataReceived

    /// <summary>
    /// Returns false when no ports exist, otherwise prints each name.
    /// </summary>
    public bool ListSerialPorts()
    {
        // used to list the serial ports from the command line

        // Get a list of serial port names.

        string[] ports = SerialPort.GetPortNames();

        if (ports.Length == 0)
        {
            Console.WriteLine("No serial ports were found ...");
            return false;
        }
        else
        {
            Console.WriteLine("The following serial ports are currently available ...");
            foreach (string port in ports)
            {
                Console.WriteLine(port);
            }
            return true;
        }


    } // List serial ports

} // clsSMS
