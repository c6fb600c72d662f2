/*
 * Talks to the update server over one TCP connection held in static fields. OpenServer connects,
 * or SetAccept adopts an existing socket, and either one switches the socket to non-blocking mode.
 * Each request method then builds a Packet00, pushes it out through SendPacket, reads the reply
 * into the same packet through ReceivePacket, and parses fields from it. Sending and receiving are
 * polled every 100 ms against a counter, so a request blocks its thread for up to about its
 * timeout in seconds per direction. Because the socket and flags are static, every instance and
 * caller shares one stream, and interleaved requests would mix their bytes.
 */
using Drameza.Server.PacketLib;
using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Threading;
using SolneNo.Update.UpdateControl.Util;

namespace SolneNo.Update.UpdateControl.Protocol.TCP
{
    /// <summary>
    /// Instances carry only m_url; every method that touches the network is static and works on the
    /// shared socket field, so constructing or finalizing any instance affects the same connection
    /// other callers use.
    /// </summary>
    class TCPService
    {
        const int READ_BUFFER_SIZE = 5120;
        string m_url = null;
        /// <summary>
        /// Set true only after a successful connect in OpenServer or by SetAccept; Close and the
        /// constructor reset it.
        /// </summary>
        static bool isOpened = false;
        /// <summary>
        /// True while the socket came from SetAccept; Close then leaves that socket open for the
        /// code that passed it in to close.
        /// </summary>
        static bool isAccepted = false;
        /// <summary>
        /// The connection every request method sends on and receives from; OpenServer or SetAccept
        /// must set it before any request, and Close does not clear the reference.
        /// </summary>
        static Socket socket = null;

        /// <summary>
        /// Becomes true once GetProductUrl_Key_Version sees authorization response 1 and stays true
        /// for the process lifetime, since nothing shown resets it; it then stops later responses
        /// 2, 3 or 5 from writing Auth=False.
        /// </summary>
        static bool AuthisTrue = false;


        /// <summary>
        /// Resets the static isOpened flag, so constructing any instance marks the shared
        /// connection as not opened even while a socket is still connected.
        /// </summary>
        public TCPService(string url)
        {
            m_url = url;
            isOpened = false;
        }

        /// <summary>
        /// Finalization runs the static Close, which closes the shared socket unless it was adopted
        /// through SetAccept, no matter which instance is collected.
        /// </summary>
        ~TCPService()
        {
            Close();
        }


        /// <summary>
        /// Resolves the host, takes the first IPv4 address and otherwise falls back to the first
        /// address of any family; a resolution failure returns false without touching the current
        /// socket. Otherwise the previous socket is closed, a new IPv4 TCP socket connects in
        /// blocking mode, and only afterwards is it made non-blocking, so Connect itself waits for
        /// the result.
        /// </summary>
        public static bool OpenServer(string server, int port)
        {
            IPHostEntry hostIPEntry;

            try
            {
                hostIPEntry = System.Net.Dns.GetHostEntry(server);
            }
            catch
            {
                return false;
            }

            IPAddress[] ips = hostIPEntry.AddressList;
            // Array.Find returns null when no address is InterNetwork, which is what triggers the
            // ?? fallback to ips[0].
            String ipstr = (Array.Find(ips, ip => ip.AddressFamily == AddressFamily.InterNetwork) ?? ips[0]).ToString();
            IPAddress ipAddress = IPAddress.Parse(ipstr);
            IPEndPoint endpoint = new IPEndPoint(ipAddress, port);

            bool retval = true;

            // Close runs before the flags are cleared so that an owned socket is released; an
            // adopted socket is left to its owner.
            Close();
            isOpened = false;
            isAccepted = false;
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                retval = true;
                socket.Connect(endpoint);
            }
            catch (SocketException)
            {
                retval = false;
            }

            // After a SocketException retval stays false and isOpened stays false, yet the new
            // socket object is still stored and set non-blocking below.
            if (retval && socket.Connected)
            {
                isOpened = true;
            }

            // From here Send and Receive raise WouldBlock instead of waiting; Net_SendBuf and
            // Net_RecvBuf turn that into a return of 0, so the polling loops retry.
            socket.Blocking = false;	//non blocking mode

            return retval;
        }

        /// <summary>
        /// Adopts a socket connected elsewhere and marks it accepted so Close will not close it,
        /// then makes it non-blocking for the polling helpers. The previous socket reference is
        /// overwritten without being closed.
        /// </summary>
        public static void SetAccept(Socket sock)
        {
            socket = sock;
            isAccepted = true;
            isOpened = true;
            socket.Blocking = false;	//non blocking mode
        }

        /// <summary>
        /// Closes the socket only when OpenServer created it, then clears both flags. The field
        /// keeps pointing at the closed object, so a later request gets an exception inside
        /// Net_SendBuf, which returns -1, and reports Error_Send_Packet.
        /// </summary>
        public static void Close()
        {
            if (!isAccepted && socket != null)
            {
                socket.Close();
            }

            isAccepted = false;
            isOpened = false;
        }


        /// <summary>
        /// Asks for a download URL and returns OK with url set, NO when the server reports no URL,
        /// or an error result. A null lastUpdate, productVersion or pidKey is sent as "1", while an
        /// empty string is sent unchanged. Each loop stops when its counter reaches timeout * 10:
        /// with timeout 3 that happens at 30, after 29 sleeps of 100 ms, about 2.9 s.
        /// </summary>
        public static UpdateServerResult GetDownloadURL(string product, string lastUpdate, string productVersion, string pidKey, ref string url, int timeout)
        {
            Packet00 packet00 = new Packet00();
            UpdateServerResult retval = UpdateServerResult.OK;
            int cnt = 0;
            int offset = 0, length = 0, recvOffset = 0, recvLength = 0, recvStatus = 0;


            if (lastUpdate == null)
            {
                lastUpdate = "1";
            }

            if (productVersion == null)
            {
                productVersion = "1";
            }

            if (pidKey == null)
            {
                pidKey = "1";
            }

            if (!packet00.MakeDataRequestURL(product, pidKey, productVersion, lastUpdate))
            {
                return UpdateServerResult.Error_Process_Packet00;
            }

            retval = SendPacket(ref packet00, true, ref offset, ref length);
            // NO means the non-blocking send took only part of the buffer or would block; offset
            // and length carry the progress into the next call made with first=false. With a
            // timeout of 0 or less the counter never matches, so the loop runs until the send
            // finishes or fails.
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Send_Packet;
                    break;
                }

                Thread.Sleep(100);
                retval = SendPacket(ref packet00, false, ref offset, ref length);
            }


            if (retval == UpdateServerResult.Error_Send_Packet)
            {
                return UpdateServerResult.Error_Send_Packet;
            }

            cnt = 0;
            // The request packet is reused for the reply; ReceivePacket with first=true clears its
            // buffer, and recvStatus starts at 0 so the header is read before the body.
            retval = ReceivePacket(ref packet00, true, ref recvOffset, ref recvLength, ref recvStatus);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Recevie_Packet;
                    break;
                }

                Thread.Sleep(100);
                retval = ReceivePacket(ref packet00, false, ref recvOffset, ref recvLength, ref recvStatus);
            }

            if (retval == UpdateServerResult.Error_Recevie_Packet)
            {
                return UpdateServerResult.Error_Recevie_Packet;
            }


            //Download URL이 있는지, 관련 정보를 읽어 옴
            bool urlFlag;
            int errCode;
            // A parse failure after a complete receive is reported as Error_Process_Packet00, not
            // as a receive error.
            if (!packet00.GetDataUpdateURL(out urlFlag, out url, out errCode))
            {
                return UpdateServerResult.Error_Process_Packet00;
            }

            // A positive errCode takes precedence over any URL: 101 gives Error_Bad_Serial, 102
            // gives Error_User_Full, and any other positive value gives Error_Packet. A code of
            // zero or less falls through to the URL check.
            if (errCode > 0)
            {
                switch (errCode)
                {
                    case 101: return UpdateServerResult.Error_Bad_Serial;
                    case 102: return UpdateServerResult.Error_User_Full;
                    default: return UpdateServerResult.Error_Packet;
                }
            }
            else
            {
                // When urlFlag is false and errCode is not positive, the result is NO, and url
                // keeps whatever the parser set, without cleaning.
                if (!urlFlag)
                {
                    retval = UpdateServerResult.NO;
                }
                else
                {
                    url = url.Replace("\\", string.Empty);

                    retval = UpdateServerResult.OK;
                }
            }

            return retval;
        }


        /// <summary>
        /// Requests the download URL, encoding key, force-update flag and delay in one exchange.
        /// All out values start empty, false or zero, so an error before parsing leaves them that
        /// way. A null or empty lastError is sent as "0", and a null or empty serial as "1". The
        /// result is OK_Delay when the delay is positive, otherwise OK, unless errCode maps to an
        /// error.
        /// </summary>
        public static UpdateServerResult GetDownloadKeyAndURL(String uniqueID, string product, string serial, string lastError,
                                                              bool noWait, out string url, out string encodingKey, out int delayTime, int timeout, out bool forceUpdate)
        {
            Packet00 packet00 = new Packet00();
            UpdateServerResult retval = UpdateServerResult.OK;
            int cnt = 0;
            int offset = 0, length = 0, recvOffset = 0, recvLength = 0, recvStatus = 0;

            url = string.Empty; encodingKey = string.Empty; delayTime = 0; forceUpdate = false;

            if (string.IsNullOrEmpty(lastError))
            {
                lastError = "0";
            }

            if (string.IsNullOrEmpty(serial))
            {
                serial = "1";
            }

            UpdateLog.WriteLog(true, string.Format("TCPService.GetDownloadKeyAndURL(). uniqueID: {0}", uniqueID), UpdateServerResult.OK);

            // The key is opened read-only. ErrCode is written through Registry.SetValue with the
            // key's full name from RegistryKey.ToString, and SetValue opens its own writable
            // handle. When the key does not exist, nothing is written.
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\TalretecUpdate");

            if (!packet00.MakeDataRequestURLKeyFF(uniqueID, product, serial, lastError, noWait))
            {
                if (regKey != null)
                {
                    // ErrCode is cleared to an empty string on both the failure path and the
                    // success path, before anything is sent.
                    Registry.SetValue(regKey.ToString(), "ErrCode", "", RegistryValueKind.String);
                    regKey.Close();
                }

                UpdateLog.WriteLog(true, string.Format("TCPService.GetDownloadKeyAndURL(). packet.MakeDataRequestURLKeyFF() => false"), UpdateServerResult.OK);

                return UpdateServerResult.Error_Process_Packet00;
            }

            if (regKey != null)
            {
                Registry.SetValue(regKey.ToString(), "ErrCode", "", RegistryValueKind.String);
                regKey.Close();
            }


            retval = SendPacket(ref packet00, true, ref offset, ref length);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Send_Packet;
                    break;
                }

                Thread.Sleep(100);
                retval = SendPacket(ref packet00, false, ref offset, ref length);
            }


            if (retval == UpdateServerResult.Error_Send_Packet)
            {
                return UpdateServerResult.Error_Send_Packet;
            }

            cnt = 0;
            retval = ReceivePacket(ref packet00, true, ref recvOffset, ref recvLength, ref recvStatus);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Recevie_Packet;
                    break;
                }

                Thread.Sleep(100);
                retval = ReceivePacket(ref packet00, false, ref recvOffset, ref recvLength, ref recvStatus);
            }
	
            if (retval == UpdateServerResult.Error_Recevie_Packet)
            {
                return UpdateServerResult.Error_Recevie_Packet;
            }

	        //Download URL이 있는지, 관련 정보를 읽어 옴
            int errCode, delay;
            // On a parse failure the out parameters hold whatever the parser assigned, and errCode
            // is logged for that case.
            if (!packet00.GetDataUpdateURLKeyFF(out url, out encodingKey, out forceUpdate, out errCode, out delay))
            {
                UpdateLog.WriteLog(true, string.Format("TCPService.GetDownloadKeyAndURL(). packet.GetDataUpdateURLKeyFF() => false, errCode={0}", errCode), UpdateServerResult.OK);
                return UpdateServerResult.Error_Process_Packet00;
            }

            if (errCode > 0)
            {
                switch (errCode)
                {
                    // Here 101 maps to Error_Bad_Serial_OR_Key, where GetDownloadURL returns
                    // Error_Bad_Serial.
                    case 101: retval = UpdateServerResult.Error_Bad_Serial_OR_Key; break;
                    case 102: retval = UpdateServerResult.Error_User_Full; break;
                    default: retval = UpdateServerResult.Error_Packet; break;
                }
            }
            else
            {
                // delayTime is copied only when errCode is not positive, so error results always
                // come back with delayTime 0.
                delayTime = delay;

                url = url.Replace("\\", string.Empty);

                // A delay of, for example, 30 gives OK_Delay with delayTime 30 and the URL still
                // filled in; a delay of 0 or less gives OK.
                if (delayTime > 0)
                {
                    retval = UpdateServerResult.OK_Delay;
                }
                else
                {
                    retval = UpdateServerResult.OK;
                }
            }

            return retval;
        }


        /// <summary>
        /// Asks for the project and delta strings plus a delay. Only a null serial becomes "1"; an
        /// empty serial is sent as is. delayTime comes straight from the parser, so it can be
        /// non-zero even when errCode maps to an error. This method has no OK_Delay result: any
        /// errCode of 0 or less gives OK.
        /// </summary>
        public static UpdateServerResult GetProductVersion(string uniqueID, string product, string serial, bool noWait, out string project, out string delta, out int delayTime, int timeout)
        {
            Packet00 packet00 = new Packet00();
            UpdateServerResult retval = UpdateServerResult.OK;
            int cnt = 0;
            int offset = 0, length = 0, recvOffset = 0, recvLength = 0, recvStatus = 0;


            project = string.Empty; delta = string.Empty; delayTime = 0;

            if (serial == null)
            {
                serial = "1";
            }

            if (!packet00.MakeDataRequestProductVersion(uniqueID, product, serial, noWait))
            {
                UpdateLog.WriteLog(true, string.Format("TCPService.GetProductVersion(). packet.MakeDataRequestProductVersion() => false"), UpdateServerResult.OK);
                return UpdateServerResult.Error_Process_Packet00;
            }

            retval = SendPacket(ref packet00, true, ref offset, ref length);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Send_Packet;
                    break;
                }

                Thread.Sleep(100);
                retval = SendPacket(ref packet00, false, ref offset, ref length);
            }


            if (retval == UpdateServerResult.Error_Send_Packet)
            {
                return UpdateServerResult.Error_Send_Packet;
            }

            cnt = 0;
            retval = ReceivePacket(ref packet00, true, ref recvOffset, ref recvLength, ref recvStatus);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Recevie_Packet;
                    break;
                }

                Thread.Sleep(100);
                retval = ReceivePacket(ref packet00, false, ref recvOffset, ref recvLength, ref recvStatus);
            }

            if (retval == UpdateServerResult.Error_Recevie_Packet)
            {
                return UpdateServerResult.Error_Recevie_Packet;
            }

	        //Download URL이 있는지, 관련 정보를 읽어 옴
            int errCode;
            if (!packet00.GetDataProductVersion(out project, out delta, out errCode, out delayTime))
            {
                UpdateLog.WriteLog(true, string.Format("TCPService.GetProductVersion(). packet.GetDataProductVersion() => false"), UpdateServerResult.OK);
                return UpdateServerResult.Error_Process_Packet00;
            }

            if (errCode > 0)
            {
                switch (errCode)
                {
                    case 101: retval = UpdateServerResult.Error_Bad_Serial_OR_Key; break;
                    case 102: retval = UpdateServerResult.Error_User_Full; break;
                    default: retval = UpdateServerResult.Error_Packet; break;
                }
            }
            else
            {
                retval = UpdateServerResult.OK;
            }

            return retval;
        }



        /// <summary>
        /// Fetches the CDN path, encoding key, project and delta in one request, sending a fixed
        /// auth flag of 1 and the stored Auth_TimeStamp, which is 0 when the key or value is
        /// absent. After parsing, and before errCode is examined, it records the authorization
        /// response in the registry unless UpdateMain.m_IsChecker is set. The returned result
        /// depends only on errCode.
        /// </summary>
        public static UpdateServerResult GetProductUrl_Key_Version(string uniqueID, string product, string serial, bool noWait, out string project, out string delta, out string encodingKey, out string cdnPath, out int delayTime, int timeout)
        {
            Packet00 packet00 = new Packet00();
            UpdateServerResult retval = UpdateServerResult.OK;
            int cnt = 0;
            int offset = 0, length = 0, recvOffset = 0, recvLength = 0, recvStatus = 0;


            project = string.Empty; delta = string.Empty;
            encodingKey = string.Empty; cdnPath = string.Empty;
            delayTime = 0;

            int auth_netoffice = 1;
            int TimeStamp = 0;

            // This handle stays open through the whole exchange because its full name is needed
            // again for the authorization writes.
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\TalretecUpdate");

            if( regKey != null )
            {
                if( regKey.GetValue("Auth_TimeStamp") != null )
                {
                    object obj = regKey.GetValue("Auth_TimeStamp");
                    // The stored value is read as text and converted; a value that is not an
                    // integer string makes Convert.ToInt32 throw, and this method does not catch
                    // it.
                    TimeStamp = Convert.ToInt32(obj.ToString());
                }
            }

            if (serial == null)
            {
                serial = "1";
            }

            if (!packet00.MakeDataRequestURL_Key_Version_Auth(uniqueID, product, serial, auth_netoffice, TimeStamp, noWait))
            {
                UpdateLog.WriteLog(true, string.Format("TCPService.GetProductVersion(). packet.MakeDataRequestProductVersion() => false"), UpdateServerResult.OK);
                return UpdateServerResult.Error_Process_Packet00;
            }

            retval = SendPacket(ref packet00, true, ref offset, ref length);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Send_Packet;
                    break;
                }

                Thread.Sleep(100);
                retval = SendPacket(ref packet00, false, ref offset, ref length);
            }


            if (retval == UpdateServerResult.Error_Send_Packet)
            {
                return UpdateServerResult.Error_Send_Packet;
            }

            cnt = 0;
            retval = ReceivePacket(ref packet00, true, ref recvOffset, ref recvLength, ref recvStatus);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Recevie_Packet;
                    break;
                }

                Thread.Sleep(100);
                retval = ReceivePacket(ref packet00, false, ref recvOffset, ref recvLength, ref recvStatus);
            }

            if (retval == UpdateServerResult.Error_Recevie_Packet)
            {
                return UpdateServerResult.Error_Recevie_Packet;
            }

	        //Download URL이 있는지, 관련 정보를 읽어 옴
            int errCode, auth_response;
            if (!packet00.GetDataURL_Key_Version_Auth(out cdnPath, out encodingKey, out project, out delta, out auth_response, out errCode, out delayTime))
            {
                UpdateLog.WriteLog(true, string.Format("TCPService.GetProductVersion(). packet.GetDataProductVersion() => false"), UpdateServerResult.OK);
                return UpdateServerResult.Error_Process_Packet00;
            }

            // Logs the parsed fields except encodingKey.
            UpdateLog.WriteLog(string.Format("MakeDataRequestURL_Key_Version_Auth cdnPath == {0}, project == {1}, delta == {2}, auth_response == {3}, errCode == {4}", cdnPath, project, delta, auth_response, errCode), "");
            
            UpdateServerResult TcpResult;

            DateTime firstTime;
		    DateTime secondTime;
            TimeSpan diff;

            int TimeStamp2 = 0;

            // TimeStamp2 is the whole number of seconds between two consecutive DateTime.Now
            // reads, rounded by Convert.ToInt32; that value is what gets written as
            // _Auth_TimeStamp.
            firstTime = DateTime.Now;
		    secondTime = DateTime.Now;


		    diff = secondTime - firstTime;
		    TimeStamp2 = Convert.ToInt32(diff.TotalSeconds);

	        // The whole block is skipped when the checker flag is set, so a checker run never
	        // changes the stored Auth values.
	        if( !UpdateMain.m_IsChecker )
	        {
		        // Response 0, or any value other than 1, 2, 3 and 5, leaves the registry
		        // untouched. Response 1 writes Auth=True and sets AuthisTrue. Responses 2, 3 and 5
		        // write Auth=False only if no response 1 was seen earlier in this process. Both
		        // groups refresh _Auth_TimeStamp as a DWORD.
		        switch(auth_response)
		        {
		        case 0:
			        break;
		        case 1:
                    Registry.SetValue(regKey.ToString(), "Auth", "True", RegistryValueKind.String);
                    Registry.SetValue(regKey.ToString(), "_Auth_TimeStamp", TimeStamp2, RegistryValueKind.DWord);
			        AuthisTrue = true;
			        break;
		        case 2:
		        case 3:
		        case 5:
			        if( AuthisTrue == false )
			        {
                        Registry.SetValue(regKey.ToString(), "Auth", "False", RegistryValueKind.String);
			        }
                    Registry.SetValue(regKey.ToString(), "_Auth_TimeStamp", TimeStamp2, RegistryValueKind.DWord);
			        break;
		        default:
			        break;
		        }
	        }

            // The key is closed only after the switch because its name is used by the SetValue
            // calls above.
            if (regKey != null)
                regKey.Close();

            if (errCode > 0)
            {
                switch (errCode)
                {
                    case 101: TcpResult = UpdateServerResult.Error_Bad_Serial_OR_Key; break;
                    case 102: TcpResult = UpdateServerResult.Error_User_Full; break;
                    default: TcpResult = UpdateServerResult.Error_Packet; break;
                }
            }
            else
            {
                TcpResult = UpdateServerResult.OK;
            }

            return TcpResult;
        }



        //send packet with non blocking mode
        //return :
        //  Error_Send_Packet
        //  NO (need to send more)
        //  OK
        private static UpdateServerResult SendPacket(ref Packet00 packet00, bool first, ref int offset, ref int restLength)
        {
            // offset and restLength belong to the caller and carry progress across calls. With
            // first=true the whole data length is loaded, and a length of 0 or less fails at once.
            // Example: if a 300-byte packet's first send takes 200 bytes, the call returns NO with
            // offset 200 and restLength 100; the next call sends from offset 200 and returns OK
            // when restLength reaches 0.
            int n;
            if (first)
            {
                restLength = packet00.GetDataLength();
                if (restLength <= 0)
                {
                    return UpdateServerResult.Error_Send_Packet;
                }
            }

            // this reason uses offset. this is because we set socket to non blocking model.
            n = Net_SendBuf(socket, packet00.CommBuf, offset, restLength);
            // A return of 0 from Net_SendBuf means the socket would block; it leaves offset
            // unchanged and results in NO. Only a negative value is a failure.
            if (n < 0)
            {
                return UpdateServerResult.Error_Send_Packet;
            }

            offset += n;
            restLength -= n;

            if (restLength > 0)
            {
                return UpdateServerResult.NO;
            }

            return UpdateServerResult.OK;
        }

        //receive packet with non blocking mode
        //return :
        //  Error_Recevie_Packet
        //  NO (need to receive more)
        //  OK
        private static UpdateServerResult ReceivePacket(ref Packet00 packet00, bool first, ref int offset, ref int restLength, ref int recvStatus)
        {
            // Reads a reply in two phases tracked by recvStatus. Phase 0 reads exactly
            // LeadingBytesLength header bytes, phase 1 reads the body length the header announces,
            // and only then is the buffer parsed. offset is not reset between phases, so the body
            // lands directly after the header.
            int n;

            if (first)
            {
                // With first=true the buffer is cleared and sized to just the header, so bytes of
                // the request built in this same packet do not mix into the reply.
                packet00.ClearBuf();
                restLength = packet00.LeadingBytesLength();
                packet00.ClearBuf();

                if (!packet00.SetBufferSize(restLength))
                {
                    UpdateLog.WriteLog(true, string.Format("TCPService.ReceivePacket(). packet00.SetBufferSize() == false"), UpdateServerResult.OK);
                    return UpdateServerResult.Error_Recevie_Packet;
                }
            }


            n = Net_RecvBuf(socket, ref packet00.CommBuf, offset, restLength);
            if (n < 0)
            {
                UpdateLog.WriteLog(true, string.Format("TCPService.ReceivePacket(). Net_RecvBuf() == {0} < 0", n), UpdateServerResult.OK);
                return UpdateServerResult.Error_Recevie_Packet;
            }

            offset += n;
            restLength -= n;
            // The packet's data length follows offset after every read, so AnalLeadingBytes and
            // AnalCommBuf see exactly the bytes received so far.
            packet00.SetDataLength(offset);


            if (restLength > 0)
            {
                return UpdateServerResult.NO;
            }


            // Example: if an 8-byte header announces 100 body bytes, the buffer grows to 8 + 100 +
            // 1 = 109, restLength becomes 100 and NO is returned. The caller's loop then sleeps
            // one tick before reading the body at offset 8. When offset reaches 108, phase 1
            // parses the buffer.
            if (recvStatus == 0)
            {
                int bytes = packet00.AnalLeadingBytes();
                // A header that announces a length of zero or less is treated as a broken reply.
                if (bytes <= 0)
                {
                    UpdateLog.WriteLog(true, string.Format("TCPService.ReceivePacket(). packet00.AnalLeadingBytes() == {0} <= 0", bytes), UpdateServerResult.OK);
                    return UpdateServerResult.Error_Recevie_Packet;
                }

                if (!packet00.SetBufferSize(offset + bytes + 1))
                {
                    UpdateLog.WriteLog(true, string.Format("TCPService.ReceivePacket(). packet00.SetBufferSize() == false"), UpdateServerResult.OK);
                    return UpdateServerResult.Error_Recevie_Packet;
                }

                restLength = bytes;
                recvStatus++;

                return UpdateServerResult.NO;
            }
            else if (recvStatus == 1)
            {
                if (!packet00.AnalCommBuf())
                {
                    UpdateLog.WriteLog(true, string.Format("TCPService.ReceivePacket(). packet00.AnalCommBuf() == false"), UpdateServerResult.OK);
                    return UpdateServerResult.Error_Recevie_Packet;
                }
                else
                {
                    return UpdateServerResult.OK;
                }
            }
            else
            {
                // Any recvStatus other than 0 or 1 is logged and reported as a receive failure.
                UpdateLog.WriteLog(true, string.Format("End TCPService.ReceivePacket()"), UpdateServerResult.OK);
                return UpdateServerResult.Error_Recevie_Packet;
            }
        }


        //return nBytes == 0 is not Error(EWOULDBLOCK). can try again. Error is ret < 0 (상대가 연결을 닫으면 -1)
        private static int Net_RecvBuf(Socket sock, ref byte[] buf, int idx, int n)
        {
            try
            {
                int received = sock.Receive(buf, idx, n, SocketFlags.None);
                // A zero-byte Receive is turned into -1 so that it cannot be confused with the 0
                // returned for would-block.
                return (received == 0) ? -1 : received;
            }
            catch (SocketException e)
            {
                // SocketException.ErrorCode is compared with SocketError.WouldBlock; any other
                // socket error returns its code negated, and disposal or any other exception
                // returns -1, so callers only test the sign.
                int error = e.ErrorCode;
                return (error == (int)SocketError.WouldBlock) ? 0 : -error;	//EWOULDBLOCK가 아닐 때, 결과값을 음수로 리턴
            }
            catch (System.ObjectDisposedException)
            {
                return -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        //return nBytes == 0 is not Error. can try again. Error is ret < 0
        private static int Net_SendBuf(Socket sock, byte[] buf, int idx, int n)
        {
            // Uses the same sign convention as Net_RecvBuf. On a non-blocking socket a positive
            // return can be smaller than n, and SendPacket handles that by advancing its offset.
            try
            {
                return sock.Send(buf, idx, n, SocketFlags.None);
            }
            catch (SocketException e)
            {
                int error = e.ErrorCode;
                return (error == (int)SocketError.WouldBlock) ? 0 : -error;	//EWOULDBLOCK가 아닐 때, 결과값을 음수로 리턴
            }
            catch (Exception)
            {
                return -1;
            }
        }


		// << NetOffice >> 
        public static UpdateServerResult ReportNetfficeAuthStatus(string uniqueID, string serial, string netfficeID, int timeout)
        {
            // Sends a login-status report and waits for an echo reply. An echo result of 0 is
            // success; any other value, or an echo that cannot be parsed, gives Error_Packet. Send
            // and receive use the same 100 ms polling and timeout counter as the request methods.
            Packet00 packet00 = new Packet00();
            UpdateServerResult retval = UpdateServerResult.OK;
            int cnt = 0;
            int offset = 0, length = 0, recvOffset = 0, recvLength = 0, recvStatus = 0;

            if (!packet00.MakeDataReportNetfficeLoginStatus(uniqueID, serial, netfficeID))
            {
                return UpdateServerResult.Error_Process_Packet00;
            }

            cnt = 0;
            retval = SendPacket(ref packet00, true, ref offset, ref length);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Send_Packet;
                    break;
                }

                System.Threading.Thread.Sleep(100);
                retval = SendPacket(ref packet00, false, ref offset, ref length);
            }


            if (retval == UpdateServerResult.Error_Send_Packet)
            {
                return UpdateServerResult.Error_Send_Packet;
            }


            cnt = 0;
            retval = ReceivePacket(ref packet00, true, ref recvOffset, ref recvLength, ref recvStatus);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Recevie_Packet;
                    break;
                }

                System.Threading.Thread.Sleep(100);
                retval = ReceivePacket(ref packet00, false, ref recvOffset, ref recvLength, ref recvStatus);
            }

            if (retval == UpdateServerResult.Error_Recevie_Packet)
            {
                return UpdateServerResult.Error_Recevie_Packet;
            }


            int result;
            if (!packet00.GetDataEcho(out result))
            {
                return UpdateServerResult.Error_Packet;
            }

            if (result != 0) // comm값 = 0 이면 성공
            {
                return UpdateServerResult.Error_Packet;
            }

            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Reports the current patch and whether a patch is needed; the exchange and echo check
        /// match ReportNetfficeAuthStatus, and only the packet contents differ.
        /// </summary>
        public static UpdateServerResult ReportPatchStatus(string uniqueID, string curPatch, bool needPatch, int timeout)
        {
            Packet00 packet00 = new Packet00();
            UpdateServerResult retval = UpdateServerResult.OK;
            int cnt = 0;
            int offset = 0, length = 0, recvOffset = 0, recvLength = 0, recvStatus = 0;


            if (!packet00.MakeDataReportPatchStatus(uniqueID, curPatch, needPatch))
            {
                return UpdateServerResult.Error_Process_Packet00;
            }



            cnt = 0;
            retval = SendPacket(ref packet00, true, ref offset, ref length);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Send_Packet;
                    break;
                }

                System.Threading.Thread.Sleep(100);
                retval = SendPacket(ref packet00, false, ref offset, ref length);
            }


            if (retval == UpdateServerResult.Error_Send_Packet)
            {
                return UpdateServerResult.Error_Send_Packet;
            }
           

            cnt = 0;
            retval = ReceivePacket(ref packet00, true, ref recvOffset, ref recvLength, ref recvStatus);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Recevie_Packet;
                    break;
                }

                System.Threading.Thread.Sleep(100);
                retval = ReceivePacket(ref packet00, false, ref recvOffset, ref recvLength, ref recvStatus);
            }

            if (retval == UpdateServerResult.Error_Recevie_Packet)
            {
                return UpdateServerResult.Error_Recevie_Packet;
            }


            int result;
            if (!packet00.GetDataEcho(out result))
            {
                return UpdateServerResult.Error_Packet;
            }

            if (result != 0) // comm값 = 0 이면 성공
            {
                return UpdateServerResult.Error_Packet;
            }

            return UpdateServerResult.OK;
        }


        /// <summary>
        /// Reports the download outcome for the move from curPatch to newPatch; a packet that
        /// cannot be built returns Error_Process_Packet00 before any byte is sent.
        /// </summary>
        public static UpdateServerResult ReportDownloadStatus(string uniqueID, string curPatch, string newPatch, bool downStatus, int timeout)
        {
            Packet00 packet00 = new Packet00();
            UpdateServerResult retval = UpdateServerResult.OK;
            int cnt = 0;
            int offset = 0, length = 0, recvOffset = 0, recvLength = 0, recvStatus = 0;


            if (!packet00.MakeDataReportDownloadStatus(uniqueID, curPatch, newPatch, downStatus))
            {
                return UpdateServerResult.Error_Process_Packet00;
            }


            cnt = 0;
            retval = SendPacket(ref packet00, true, ref offset, ref length);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Send_Packet;
                    break;
                }

                System.Threading.Thread.Sleep(100);
                retval = SendPacket(ref packet00, false, ref offset, ref length);
            }


            if (retval == UpdateServerResult.Error_Send_Packet)
            {
                return UpdateServerResult.Error_Send_Packet;
            }

            cnt = 0;
            retval = ReceivePacket(ref packet00, true, ref recvOffset, ref recvLength, ref recvStatus);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Recevie_Packet;
                    break;
                }

                System.Threading.Thread.Sleep(100);
                retval = ReceivePacket(ref packet00, false, ref recvOffset, ref recvLength, ref recvStatus);
            }

            if (retval == UpdateServerResult.Error_Recevie_Packet)
            {
                return UpdateServerResult.Error_Recevie_Packet;
            }

            int result;
            if (!packet00.GetDataEcho(out result))
            {
                return UpdateServerResult.Error_Packet;
            }

            if (result != 0) // comm값 = 0 이면 성공
            {
                return UpdateServerResult.Error_Packet;
            }

            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Reports the update outcome for curPatch to newPatch, passing downStatus to the packet
        /// builder. An unparsable echo and a non-zero echo result both map to Error_Packet, so
        /// callers cannot tell them apart.
        /// </summary>
        public static UpdateServerResult ReportUpdateStatus(string uniqueID, string curPatch, string newPatch, bool downStatus, int timeout)
        {
            Packet00 packet00 = new Packet00();
            UpdateServerResult retval = UpdateServerResult.OK;
            int cnt = 0;
            int offset = 0, length = 0, recvOffset = 0, recvLength = 0, recvStatus = 0;



            if (!packet00.MakeDataReportUpdateStatus(uniqueID, curPatch, newPatch, downStatus))
            {
                return UpdateServerResult.Error_Process_Packet00;
            }
           
            cnt = 0;
            retval = SendPacket(ref packet00, true, ref offset, ref length);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Send_Packet;
                    break;
                }

                System.Threading.Thread.Sleep(100);
                retval = SendPacket(ref packet00, false, ref offset, ref length);
            }


            if (retval == UpdateServerResult.Error_Send_Packet)
            {
                return UpdateServerResult.Error_Send_Packet;
            }

            cnt = 0;
            retval = ReceivePacket(ref packet00, true, ref recvOffset, ref recvLength, ref recvStatus);
            while (retval == UpdateServerResult.NO)
            {
                cnt++;
                if (cnt == timeout * 10)
                {
                    retval = UpdateServerResult.Error_Recevie_Packet;
                    break;
                }

                System.Threading.Thread.Sleep(100);
                retval = ReceivePacket(ref packet00, false, ref recvOffset, ref recvLength, ref recvStatus);
            }

            if (retval == UpdateServerResult.Error_Recevie_Packet)
            {
                return UpdateServerResult.Error_Recevie_Packet;
            }


            int result;
            if (!packet00.GetDataEcho(out result))
            {
                return UpdateServerResult.Error_Packet;
            }

            if (result != 0) // comm값 = 0 이면 성공
            {
                return UpdateServerResult.Error_Packet;
            }

            return UpdateServerResult.OK;
        }

    }
}
