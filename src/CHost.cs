/*
 * Keeps one client TCP connection to a host, optionally wrapped in TLS with a client certificate
 * taken from the Windows personal certificate stores, and exchanges one request and one framed
 * reply per call. Connect opens the socket within the configured connect timeout and picks the
 * stream. For TLS it then finds a certificate and runs the handshake, which sets the flag
 * Disconnect checks before it sends a closing message. SendRequest writes the request text and any
 * binary buffer, then reads a fixed-length header, grows its buffer by the body length the header
 * declares, and reads the body under one receive deadline. Failures are raised as CHostException
 * carrying a ConnectError code.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Utils;
using TransStructures;
using System.Text;
using System.Security.Authentication;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace TransEMV
{
    /// <summary>
    /// Exception that carries a ConnectError code. GetErrorMsg maps SessionClosed, ReceiveTimeout,
    /// SendFailed and CertificateError to short bracketed tags for display. It returns an empty
    /// string for any other code, including ConnectFailed and ReceiveFailed, which this file also
    /// throws.
    /// </summary>
    public class CHostException : ApplicationException
    {
        public ConnectError m_ErrorCode;
        public CHostException(ConnectError Error, string Message)
            : base(Message)
        {
            m_ErrorCode = Error;
        }
        public string GetErrorMsg()
        {
            switch (m_ErrorCode)
            {
                case ConnectError.SessionClosed:
                    return "(Session Closed)";
                case ConnectError.ReceiveTimeout :
                    return "(Receive Timeout)";
                case ConnectError.SendFailed:
                    return "(Send Failed)";
                case ConnectError.CertificateError:
                    return "(SSL)";
                default:
                    return "";
            }
        }
    }
    /// <summary>
    /// Derives from TcpClient, so Connected, GetStream, ConnectAsync and Close act on the base
    /// socket. m_SendStream is assigned only in Connect and is used for both writing and reading
    /// afterwards.
    /// </summary>
    public class TCPConnection : TcpClient
    {
        /// <summary>
        /// Static, so every connection shares one configuration snapshot, read when the type is
        /// first used. Timeouts and the receive encoding come from it.
        /// </summary>
        static ConfigApp Cnf = new ConfigApp();
        LogInfo LogObj;
        string m_IPAddress = "";
        int m_Port;
        int m_ConnectTimeOut;
        /// <summary>
        /// Set false at the start of each Connect and true only at the end of a Disconnect that did
        /// not throw. While it is true, further Disconnect calls do nothing.
        /// </summary>
        bool DoDisconnect;
        DisplayProc m_DisplayForm;

        Stream m_SendStream;
        bool m_isSSL;
        string m_Thumb = "";
        string m_issuedTo="";
        /// <summary>
        /// Becomes true only after AuthenticateAsClient returns. Disconnect relies on it so that
        /// over TLS a closing message is written only to an authenticated stream.
        /// </summary>
        bool m_bCertOK;
        /// <summary>
        /// Raised by the BeginRead callback and polled by the wait loop in SendRequest, which
        /// clears it before every read.
        /// </summary>
        bool m_readComplete;
        /// <summary>
        /// Only stores settings; no socket is opened until Connect. The connect timeout is copied
        /// from the shared configuration here. sIssuedTo is an optional subject simple name, used
        /// to pick a certificate when no thumbprint match is found.
        /// </summary>
        public TCPConnection(LogInfo logFile, string IPAddress, int PortNum, bool isSSL, string sThumb, DisplayProc displayForm, string sIssuedTo = "")
        {
            m_IPAddress = IPAddress;
            m_Port = PortNum;
            m_isSSL = isSSL;
            m_Thumb = sThumb;
            m_ConnectTimeOut = Cnf.ConnectTimeOut;
            LogObj = logFile;
            m_DisplayForm = displayForm;
            m_issuedTo = sIssuedTo;
        }
        bool bSendOK;
        /// <summary>
        /// Set true once a request other than EndSession or FaildSession has been written. Nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool isSendOK
        {
            get
            {
                return bSendOK;
            }
        }

        public bool isAddressName
        {
            get
            {
                int alphaCount = Regex.Matches(m_IPAddress, "[a-zA-Z]").Count;
                if (alphaCount > 0)
                    return true;
                return false;
            }
        }

        public bool ExistsThumb
        {
            get { return !string.IsNullOrEmpty(m_Thumb); }
        }

        /// <summary>
        /// Opens the socket if it is not already open and always rebuilds m_SendStream. Calling it
        /// again on a TLS connection creates a new SslStream and authenticates again. Every failure
        /// is raised as a CHostException.
        /// </summary>
        public void Connect(string connectHeaderTxt = "")
        {
            try
            {
                DoDisconnect = false;
                if (!this.Connected)
                {
                    Utils.Utils.FileWriteToLog(LogObj, "Connecting ..." + connectHeaderTxt, false);
                    Utils.Utils.FileWriteToLog(LogObj, "Waiting ..." + m_ConnectTimeOut.ToString(), false);
                    // Wait returns after at most m_ConnectTimeOut milliseconds. A timeout leaves
                    // the task incomplete and raises ConnectFailed below. A faulted connect makes
                    // Wait throw, and the general catch turns that into ConnectFailed with the
                    // error text.
                    Task t = ConnectAsync(m_IPAddress, m_Port);
                    t.Wait(m_ConnectTimeOut);
                    if (t.IsCompleted)
                        Utils.Utils.FileWriteToLog(LogObj, "Connected " + m_IPAddress + " " + m_Port.ToString() + " " + Cnf.ReceiveTimeOut.ToString(), false);
                    else
                    {
                        throw new CHostException(ConnectError.ConnectFailed, "NOT Connected : " + m_IPAddress + " " + m_Port.ToString());
                    }

                    if (!this.Connected)
                    {
                        throw new CHostException(ConnectError.ConnectFailed, "NOT Connected : " + m_IPAddress + " " + m_Port.ToString());
                    }
                }
                if (m_isSSL)
                {
                    // The SslStream closes the inner network stream when it is closed. It accepts
                    // the server only through ValidateServerCertificate. The stream cannot carry
                    // data until GetCertificate has finished the handshake.
                    m_SendStream = new SslStream(GetStream(), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
                    GetCertificate();
                }
                else
                {
                    m_SendStream = GetStream();
                }
            }
            catch (CHostException responseErr)
            {
                // Rethrown unchanged so the specific ConnectError code survives. Only other
                // exceptions are wrapped as ConnectFailed.
                throw responseErr;
            }
            catch (Exception e)
            {
                throw new CHostException(ConnectError.ConnectFailed, "Not Connected " + m_IPAddress + " " + m_Port.ToString() + ", With Exception :" + e.Message);
            }
        }
        private void ConnectComplete(IAsyncResult res)
        {
            try
            {
                if (!DoDisconnect)
                    if (Connected)
                    {
                        Utils.Utils.FileWriteToLog(LogObj, "Connected " + m_IPAddress + " " + m_Port.ToString() + " " + Cnf.ReceiveTimeOut.ToString(), false);
                        this.EndConnect(res);
                    }
            }
            catch { }
        }
        /// <summary>
        /// BeginRead callback. It only raises the flag; EndRead is called on the caller's thread by
        /// the polling loop in SendRequest.
        /// </summary>
        private void ReadComplete(IAsyncResult res)
        {
            m_readComplete = true;
        }

        /// <summary>
        /// When bSendDisconnectMsg is set and the socket is connected, sends EndSession (isEnd
        /// true) or FaildSession before closing. Over TLS the message is skipped unless the
        /// handshake succeeded. If anything throws, the error is logged and DoDisconnect stays
        /// false, so a later call tries again.
        /// </summary>
        public void Disconnect(bool bSendDisconnectMsg = false, bool isEnd = true, TransEMVMsg baseMsg = null)
        {
            if (DoDisconnect)
            {
                return;
            }
            try
            {
                if (Connected)
                {
                    if (bSendDisconnectMsg)
                    {
                        if (!m_isSSL || m_bCertOK)
                        {
                            TransEMVMsg disconnectMsg = new TransEMVMsg(isEnd ? (int)MsgType.EndSession : (int)MsgType.FaildSession, 0);

                            // SendRequest returns right after writing these two message codes,
                            // without waiting for a reply.
                            SendRequest(disconnectMsg);
                        }
                    }
                }
                // The client is closed before the stream, and the stream only if Connect assigned
                // it.
                this.Close();
                if (m_SendStream != null)
                    m_SendStream.Close();
                Utils.Utils.FileWriteToLog(LogObj, "Disconnect", false);
                DoDisconnect = true;
            }
            catch
            {
                Utils.Utils.FileWriteToLog(LogObj, "Disconnect error", true);
            }
        }
        /// <summary>
        /// Sends RequestMsg and returns the parsed reply. It throws CHostException for a lost
        /// connection, I/O send or receive errors and a receive timeout. It returns null when the
        /// user has closed the display, the request is null or a closing message, or a non-I/O
        /// error occurs. It also returns null when the reply header is invalid, the reply id does
        /// not match, or the body cannot be parsed.
        /// </summary>
        public TransEMVMsg SendRequest(TransEMVMsg RequestMsg)
        {
            if (!Connected)
            {
                // Tells a close the user asked for (quiet null) apart from a lost connection
                // (exception).
                if (m_DisplayForm.isClosedByUser())
                {
                    return null;
                }
                else
                {
                    throw new CHostException(ConnectError.ConnectFailed, "Not Connected " + m_IPAddress + " " + m_Port.ToString());
                }
            }
            else
            {
                if (RequestMsg == null)
                    return null;
                string sRequestMessage = RequestMsg.ToString();
                Utils.Utils.FileWriteToLog(LogObj, "<SEND>" + sRequestMessage, false);
                string logBufString = RequestMsg.ToLogString();
                if (logBufString != "")
                    Utils.Utils.FileWriteToLog(LogObj, logBufString, true);

                // The request is encoded as UTF-8, while replies are decoded with the configured
                // ReceiveEncoding.
                byte[] RequestBuffer = System.Text.Encoding.UTF8.GetBytes(sRequestMessage);

                try
                {
                    // The text part goes first, then any raw BufData on the same stream, with a
                    // single Flush for both.
                    m_SendStream.Write(RequestBuffer, 0, RequestBuffer.Length);
                    if (RequestMsg.BufData != null)
                    {
                        sRequestMessage = MsgUtils.BufferToLog(RequestMsg, true);
                        if (sRequestMessage != "")
                            Utils.Utils.FileWriteToLog(LogObj, "<SEND>" + sRequestMessage, false);
                        m_SendStream.Write(RequestMsg.BufData, 0, RequestMsg.BufData.Length);
                    }
                    m_SendStream.Flush();
                }
                catch (IOException ex)
                {
                    throw new CHostException(ConnectError.SendFailed, "Send Failed - " + ex.Message);
                }
                catch (ObjectDisposedException ox)
                {
                    throw new CHostException(ConnectError.SendFailed, "Send Failed - " + ox.Message);
                }
                catch (Exception oxx)
                {
                    Utils.Utils.FileWriteToLog(LogObj, "Send Failed - " + oxx.Message, true);
                    return null;
                }

                if (RequestMsg.Header.MessageCode == (int)MsgType.EndSession || RequestMsg.Header.MessageCode == (int)MsgType.FaildSession)
                    return null;

                bSendOK = true;

                // Sets the stream's own read timeout. The loop below also enforces its own
                // deadline measured from dtn.
                m_SendStream.ReadTimeout = Cnf.ReceiveTimeOut;

                // The buffer first holds just the header. Once the header is parsed,
                // allPacketBytes grows to header plus body.
                int lenHeader = TransHdr.GetLength();
                int allPacketBytes = lenHeader;
                bool isFirstPacket = true;
                byte[] buf = new byte[allPacketBytes];
                string s = "";
                TransHdr Hdr = null;
                TransEMVMsg TranMsg = null;
                int bodyOffset = 0;
                bool isWrongHdr = false;
                bool hasToGetMoreData = false;

                int totalReceived = 0, nReceived = 0;
                DateTime dtn;

                try
                {
                    // Taken once before the loop, so ReceiveTimeOut limits the whole
                    // header-and-body read, not each chunk. For example, with 30000 ms, a header
                    // that arrives after 20 s leaves 10 s for the body.
                    dtn = DateTime.Now;
                    do
                    {
                        hasToGetMoreData = false;
                        try
                        {
                            nReceived = -1;
                            m_readComplete = false;
                            // Reads into the space still free after totalReceived, so partial
                            // reads add up until the buffer is full.
                            IAsyncResult x = m_SendStream.BeginRead(buf, totalReceived, allPacketBytes - totalReceived, ReadComplete, null);
                            // Sleeps about 1 ms per pass until the callback fires, the deadline
                            // passes or the user closes the display.
                            while (!m_readComplete && dtn.AddMilliseconds(Cnf.ReceiveTimeOut) > DateTime.Now && !m_DisplayForm.isClosedByUser())
                            {
                                Thread.Sleep(1);
                            }
                            // If the flag never rose, nReceived stays -1 and totalReceived is
                            // unchanged for this pass.
                            if (m_readComplete)
                            {
                                if (m_SendStream != null && m_SendStream.CanRead)
                                    nReceived = m_SendStream.EndRead(x);
                                if (nReceived != -1)
                                    totalReceived = totalReceived + nReceived;
                            }
                        }
                        catch (IOException x)
                        {
                            var inner = x.InnerException as SocketException;
                            // A socket timeout is not raised here. The checks at the end of the
                            // loop decide between reading on, breaking out and the ReceiveTimeout
                            // exception.
                            if (inner != null && inner.ErrorCode == (int)SocketError.TimedOut) //A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond
                            {
                                //Do not throw
                            }
                            else
                                throw new CHostException(ConnectError.ReceiveFailed, "Error on read data :" + x.Message);
                        }
                        catch (ObjectDisposedException x)
                        {
                            throw new CHostException(ConnectError.ReceiveFailed, "Error on read data :" + x.Message);
                        }
                        catch (Exception x)
                        {
                            // Errors other than I/O or a disposed stream are only logged, and the
                            // caller gets null.
                            Utils.Utils.FileWriteToLog(LogObj, "Error on read data :" + x.Message, true);
                            return null;
                        }

                        // Nothing is parsed until the buffer is full: the header on the first
                        // pass, the whole body on later passes.
                        if (totalReceived == allPacketBytes)
                        {
                            if (isFirstPacket)
                            {
                                s = System.Text.Encoding.GetEncoding(Cnf.ReceiveEncoding).GetString(buf, 0, totalReceived);
                                Utils.Utils.FileWriteToLog(LogObj, "<GET>" + s, false);

                                if (TransHdr.IsMatch(s))
                                {
                                    Hdr = new TransHdr(s);
                                    // A non-"000000" error code does not stop the read. The body
                                    // is still read so its reason code can be logged, and
                                    // afterwards the host is sent FaildSession.
                                    if (Hdr.Error != "000000")
                                    {
                                        //Finish reading data of response if error appeared
                                        isWrongHdr = true;
                                    }
                                    // For example, a 40-byte header declaring BodyLength 120 gives
                                    // 160 bytes in total, with the body starting at offset 40.
                                    allPacketBytes += Hdr.BodyLength;

                                    isFirstPacket = false;
                                    bodyOffset = totalReceived;

                                    // The two copies move the header bytes into a larger buffer,
                                    // so the body can be read after them.
                                    byte[] Copy = new byte[allPacketBytes];
                                    Array.Copy(buf, Copy, buf.Length);
                                    buf = new byte[allPacketBytes];
                                    Array.Copy(Copy, buf, Copy.Length);

                                    // Keeps the deadline check at the bottom from ending the loop
                                    // right after the header, so the next pass starts reading the
                                    // body.
                                    hasToGetMoreData = true;
                                }
                                else
                                {
                                    Utils.Utils.FileWriteToLog(LogObj, "Received Header is NOT VALID", true);
                                    // Sends FaildSession and closes. The buffer is full, so the
                                    // loop then breaks and the method falls through to return
                                    // null.
                                    Disconnect(true, false, RequestMsg);
                                }
                            }
                            else //read data packet
                            {
                                // The body is decoded from bodyOffset for BodyLength bytes. The
                                // raw buffer and offset are also handed to the message
                                // constructor.
                                s = System.Text.Encoding.GetEncoding(Cnf.ReceiveEncoding).GetString(buf, bodyOffset, Hdr.BodyLength);
                                try
                                {
                                    // If parsing throws, TranMsg stays null, only the raw text is
                                    // logged, and null is what the method returns.
                                    TranMsg = new TransEMVMsg(Hdr, s, buf, bodyOffset);
                                    Utils.Utils.FileWriteToLog(LogObj, "<GET>" + TranMsg.ReceiveMessageToLogString(s), false);
                                }
                                catch (Exception)
                                {
                                    Utils.Utils.FileWriteToLog(LogObj, "<GET>" + s, false);
                                }

                                // A reply must answer this request's MessageID. A mismatch sends
                                // FaildSession, closes and returns null, unless the host itself
                                // sent FaildSession, which is accepted whatever its reply id.
                                if ((Hdr.ReplyID != RequestMsg.Header.MessageID))
                                {
                                    if ( Hdr.MessageCode != (int)MsgType.FaildSession)
                                    {
                                        Utils.Utils.FileWriteToLog(LogObj, "Wrong reply message id, Request ID:" + RequestMsg.Header.MessageID.ToString() + ", Response ID:" + Hdr.ReplyID.ToString(), true);
                                        Disconnect(true, false, RequestMsg);
                                        return null;
                                    }
                                }

                                // The host ended the session, so the socket is closed locally
                                // without sending anything back.
                                if (Hdr.MessageCode == (int)MsgType.FaildSession || Hdr.MessageCode == (int)MsgType.EndSession)
                                {
                                    Disconnect(false);
                                }


                                // The header carried an error, so it is logged with the body's
                                // reason code and FaildSession is sent. If the connection was
                                // already closed just above, this Disconnect does nothing. The
                                // parsed message is still returned.
                                if (isWrongHdr)
                                {
                                    string rCode = "";
                                    if (TranMsg != null)
                                    {
                                        rCode = ", Reason Code: " + TranMsg.HeaderBody.Reason.ToString();
                                    }
                                    Utils.Utils.FileWriteToLog(LogObj, "Receive Error: " + Hdr.Error.ToString() + rCode, true);
                                    Disconnect(true, false, RequestMsg);
                                }

                                return TranMsg;
                            }
                        }
                        // Ends the loop when the buffer is full, or when the deadline has passed
                        // and the pass just finished was not the header pass.
                        if (totalReceived >= allPacketBytes || (dtn.AddMilliseconds(Cnf.ReceiveTimeOut) <= DateTime.Now && !hasToGetMoreData))
                        {
                            break;
                        }
                    }//end do
                    while (!m_DisplayForm.isClosedByUser());

                    if (m_DisplayForm.isClosedByUser())
                    {
                        Disconnect();
                        return null;
                    }

                    // The deadline ran out before the buffer filled, so the caller gets
                    // ReceiveTimeout instead of null.
                    if (totalReceived < allPacketBytes)
                    {
                        throw new CHostException(ConnectError.ReceiveTimeout, "Receive TimeOut");
                    }
                }
                catch (CHostException responseErr)
                {
                    throw responseErr;
                }
                catch (Exception e)
                {
                    // Any other failure while receiving is only logged, and the method returns
                    // null.
                    Utils.Utils.FileWriteToLog(LogObj, "Send/Receive failed - ERROR: " + e.Message, true);
                }
            }
            return null;
        }
        /// <summary>
        /// Looks in the CurrentUser personal store, then the LocalMachine one, for a certificate
        /// whose thumbprint matches m_Thumb (ignoring case). Failing that, it takes one whose
        /// subject simple name equals m_issuedTo. It then runs the client handshake. Every failure,
        /// including a missing certificate, is raised as CertificateError.
        /// </summary>
        private void GetCertificate()
        {
            try
            {
                X509CertificateCollection certCol = null;
                X509Certificate cert = null;
                X509Certificate issuedToCert = null;

                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                for (int i = 0; i < store.Certificates.Count; i++)
                {
                    // If several certificates match, the last one in the store wins. A thumbprint
                    // match is only possible when m_Thumb is not empty.
                    if (store.Certificates[i].Thumbprint.ToUpper().Equals(m_Thumb.ToUpper()) && this.ExistsThumb)
                    {
                        cert = store.Certificates[i];
                    }
                    else if (store.Certificates[i].GetNameInfo(X509NameType.SimpleName, false) == m_issuedTo && !string.IsNullOrEmpty(m_issuedTo))
                    {
                        issuedToCert = store.Certificates[i];
                    }
                }
                store.Close();
                // LocalMachine is searched only when no thumbprint match was found. A name match
                // found there replaces one found in CurrentUser.
                if (cert == null)
                {
                    store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.OpenExistingOnly);
                    for (int i = 0; i < store.Certificates.Count; i++)
                    {
                        if (store.Certificates[i].Thumbprint.ToUpper().Equals(m_Thumb.ToUpper()) && this.ExistsThumb)
                        {
                            cert = store.Certificates[i];
                        }
                        else if (store.Certificates[i].GetNameInfo(X509NameType.SimpleName, false) == m_issuedTo && !string.IsNullOrEmpty(m_issuedTo))
                        {
                            issuedToCert = store.Certificates[i];
                        }
                    }
                    store.Close();
                }

                if (cert == null && issuedToCert != null)
                    cert = issuedToCert;

                if (cert != null)
                {
                    Utils.Utils.FileWriteToLog(LogObj, "Certificate Found", false);
                    certCol = new X509CertificateCollection();
                    certCol.Add(cert);
                    ((SslStream)m_SendStream).AuthenticateAsClient(m_IPAddress, certCol, isAddressName ? SslProtocols.Tls12 : SslProtocols.Tls11, false);

                    Utils.Utils.FileWriteToLog(LogObj, "Certificate Authentication successful ", false);
                    m_bCertOK = true;
                }
                else
                {
                    // Thrown inside the try, so the catch below wraps it again and the final
                    // message starts with "Certificate Authentication Failed".
                    throw new CHostException(ConnectError.CertificateError, "Certificate not found,  ThumbPrint: " + m_Thumb + " Length = " + m_Thumb.Length);
                }
            }
            catch (Exception e)
            {

                // The inner exception's message, when present, is added to the message of the
                // CertificateError that is raised.
                string innerExceptionMsg = "";
                if (e.InnerException != null && !string.IsNullOrEmpty(e.InnerException.Message))
                {
                    innerExceptionMsg = " *inner exception:" + e.InnerException.Message + "*";
                }
                throw new CHostException(ConnectError.CertificateError, "Certificate Authentication Failed, " + e.Message + innerExceptionMsg);
            }
        }
        // The following method is invoked by the RemoteCertificateValidationDelegate.
        private bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the server certificate only when the chain, name and availability checks all
            // passed.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
