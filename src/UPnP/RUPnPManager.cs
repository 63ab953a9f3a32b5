/*
 * Implements the SSDP side of the server on UDP port 1900. Start binds a socket to the port, joins
 * the multicast group and starts a receiver thread and a delayed-sender thread, then multicasts
 * ssdp:alive. Stop sends ssdp:byebye, closes the socket and aborts both threads. The receiver
 * parses each datagram, builds a search reply when the target is one the server answers, and
 * queues it with a send time derived from the MX header. The sender thread polls that queue, which
 * both threads share under _sync, and unicasts each due reply to its requester.
 */
namespace Ralvirix.Telnezo.Common.DLNA.UPnP
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using Ralvirix.Telnezo.Common.DLNA.Context;
    using Ralvirix.Telnezo.Common.DLNA.Utility;
    using Ralvirix.Telnezo.Common.DLNA.Logging;


    public class UPnPAction
    {
        public UPnPServiceType ServiceType { get; set; }

        public string Action { get; set; }
    }

    internal class RUPnPManager
    {
        const uint LOCAL_IP = 0x0100007F;       // 127.0.0.1
        const uint DISCOVERY_IP = 0xFAFFFFEF;    // 239.255.255.250
        /// <summary>
        /// Used as the bind port for receiving and as the destination port for multicast
        /// notifications.
        /// </summary>
        const int LISTEN_PORT = 1900;
        /// <summary>
        /// Seconds a client may cache the announcement; sent as CACHE-CONTROL max-age in alive
        /// notifications and search replies.
        /// </summary>
        const int MAX_AGE = 1800;
        const string HTTP_OK = "HTTP/1.1 200 OK";
        const string LogCategory = "SSDP Receiver";

        const string M_SEARCH_MESSAGE =
            "M-SEARCH * HTTP/1.1\r\n" +
            "Host:239.255.255.250:1900\r\n" +
            "ST:upnp:all\r\n" +
            "Man:\"ssdp:discover\"\r\n" +
            "MX:3\r\n" +
            "\r\n";

        const string M_SEARCH_REPLY_MESSAGE = 
            "HTTP/1.1 200 OK\r\n" +
            "CACHE-CONTROL: max-age={2}\r\n" +
            "DATE: {3}\r\n" +
            "EXT:\r\n" +
            "LOCATION: http://{0}:{1}/Description/Device\r\n" +
            "ST:upnp:rootdevice\r\n" +
            "USN:uuid:{4}::upnp:rootdevice\r\n" +
            "SERVER:{5}\r\n" +
            "\r\n";


        /// <summary>
        /// Placeholders: {0} max-age, {1} host address, {2} HTTP port, {3} server string, {4}
        /// server UUID, {5} notification type. {5} appears in both NT and USN, so type T gives USN
        /// uuid:&lt;UUID&gt;::T.
        /// </summary>
        const string NOTIFY_ALIVE =
            "NOTIFY * HTTP/1.1\r\n" +
            "HOST: 239.255.255.250:1900\r\n" +
            "CACHE-CONTROL: max-age={0}\r\n" +
            "LOCATION: http://{1}:{2}/Description/Device\r\n" +
            "NT: {5}\r\n" +
            "NTS: ssdp:alive\r\n" +
            "SERVER:{3}\r\n" +
            "USN: uuid:{4}::{5}\r\n" +
            "\r\n";

        /// <summary>
        /// Carries only the UUID ({0}) and the type ({1}), which match the alive notification's USN
        /// and NT for the same target.
        /// </summary>
        const string NOTIFY_BYEBYE =
            "NOTIFY * HTTP/1.1\r\n" +
            "HOST: 239.255.255.250:1900\r\n" +
            "NT: {1}\r\n" +
            "NTS: ssdp:byebye\r\n" +
            "USN: uuid:{0}::{1}\r\n" +
            "\r\n";      
                

        private Socket _listener;

        private IPEndPoint _receiveEndPoint;
        /// <summary>
        /// Only the address is used, for the group membership; the port of zero plays no part.
        /// </summary>
        private IPEndPoint _multicastEndPoint;

        private Thread _serverThread;
        private Thread _delaySendThread;

        /// <summary>
        /// Loop flag for both threads; Start sets it before starting them, and Stop clears it
        /// first.
        /// </summary>
        private bool _isAlive;

        private HandoutsLogger logger = HandoutsLogger.Instance;

        /// <summary>
        /// 開始
        /// </summary>
        public void Start()
        {
            logger.Write(LogLevel.Trace, LogCategory, "Start Begin");

            try
            {
                _receiveEndPoint = new IPEndPoint(IPAddress.Any, LISTEN_PORT);
                _multicastEndPoint = new IPEndPoint(new IPAddress(DISCOVERY_IP), 0 );

                _listener = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                // ReuseAddress is set before Bind so it applies to the binding and the port can be
                // shared with other listeners on the host.
                _listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _listener.Bind(_receiveEndPoint);

                // Joining with IPAddress.Any lets the system choose the interface that receives
                // group traffic.
                _listener.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, 
                    new MulticastOption(_multicastEndPoint.Address, IPAddress.Any));
                // A TTL of 2 lets the multicast cross at most one router.
                _listener.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                // Loopback lets this host's own multicasts reach the socket, this server's
                // notifications included; those get no reply, because NOTIFY yields null.
                _listener.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);

                // The queue is created before either thread starts, because both use it from their
                // first iteration.
                _delaySendMessageList = new List<DelaySendMessage>();

                _isAlive = true;
                _serverThread = new Thread(RunReceiver);
                _serverThread.Start();

                //メッセージ送信スレッドを追加するならここ
                _delaySendThread = new Thread(RunDelaySender);
                _delaySendThread.Start();

                logger.Write(LogLevel.Info, LogCategory, "SSDP Receiver is Started. Local end point: {0}", _listener.LocalEndPoint);
            }
            catch (Exception e)
            {
                // Socket setup failures close the socket and are wrapped and rethrown, so the alive
                // announcement is only sent after a successful start.
                _listener?.Close();
                _listener = null;
                throw new Exceptions.HandoutsException(Constants.ERROR_CODE_SSDP_SOCKET_OPEN, "SSDP Receiver Start", e);
            }

            // Sent after both threads are running; a send failure here is only logged.
            SendSSDPAlive(Constants.UPNP_DEVICE_TYPE_MEDIA_SERVER);

            logger.Write(LogLevel.Trace,LogCategory, "Start End");
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            logger.Write(LogLevel.Trace, LogCategory, "Stop Begin");

            // Cleared first so both loops leave at their next check; the byebye below does not
            // depend on it.
            _isAlive = false;

            // The byebye is sent before the socket is shut down, for the device type that Start
            // announced.
            SendSSDPByeBye(Constants.UPNP_DEVICE_TYPE_MEDIA_SERVER);

            try
            {
                if (_listener != null)
                {
                    _listener.Shutdown(SocketShutdown.Both);
                    _listener.Close();
                    _listener = null;
                }

                if (_serverThread != null)
                {
                    // Abort raises ThreadAbortException in each thread; both loops log it and
                    // rethrow it.
                    _serverThread.Abort();
                    _serverThread = null;
                }

                //メッセージ送信スレッドを追加するならここ
                if (_delaySendThread != null)
                {
                    _delaySendThread.Abort();
                    _delaySendThread = null;
                }

                logger.Write(LogLevel.Info, LogCategory, "SSDP Receiver is Stopped.");
            }
            catch (Exception e)
            {
                // Any failure during teardown is wrapped with the close error code and rethrown to
                // MediaServer.Stop.
                throw new Exceptions.HandoutsException(Constants.ERROR_CODE_SSDP_SOCKET_CLOSE, "SSDP Receiver Stop", e);
            }
            
            logger.Write(LogLevel.Trace, LogCategory, "Stop End");
        }

		private void SendSSDPAlive(string target)
		{
			logger.Write(LogLevel.Trace, LogCategory, "SSDP Alive: {0} Begin", target);
			
			try
			{
				var context = RDLNAContext.CurrentContext;
				// The target fills both NT and the USN suffix. The host address and port come from
				// the context that MediaServer.Start filled.
				var message = string.Format(NOTIFY_ALIVE, MAX_AGE, context.HostIPAddress, context.PublishedPort, 
				                            context.ServerName, context.UniqueServerName, target);
				
				// A separate unbound socket sends each notification, so sending does not depend on
				// the listener.
				using (var sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					sender.SendTo(Encoding.UTF8.GetBytes(message), SocketFlags.None,
					                      new IPEndPoint(new IPAddress(DISCOVERY_IP), LISTEN_PORT));
				}
			}
			catch (Exception e)
			{
				logger.Write(LogLevel.Warn, LogCategory, "Caught exception in SSDP Send Alive", e, true);
			}
			
			logger.Write(LogLevel.Trace, LogCategory, "SSDP Alive End");
		}
		
		private void SendSSDPByeBye(string target)
		{
			logger.Write(LogLevel.Trace, LogCategory, "SSDP Bye! Bye!: {0} Begin", target);
			
			try
			{
				var context = RDLNAContext.CurrentContext;
				var message = string.Format(NOTIFY_BYEBYE, context.UniqueServerName, target);
				
				using (var sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					sender.SendTo(Encoding.UTF8.GetBytes(message), SocketFlags.None,
					                      new IPEndPoint(new IPAddress(DISCOVERY_IP), LISTEN_PORT));
				}
			}
			catch (Exception e)
			{
				logger.Write(LogLevel.Warn, LogCategory, "Caught exception in SSDP Send ByeBye", e, true);
			}
			
			logger.Write(LogLevel.Trace, LogCategory, "SSDP  Bye! Bye! End");
		}
		
        /// <summary>
        /// A queued reply: the requester's endpoint, the reply text, and the local time after which
        /// it may be sent.
        /// </summary>
        private class DelaySendMessage
        {
            public IPEndPoint EndPoint
            {
                get;
                set;
            }

            public string Message
            {
                get;
                set;
            }

            public DateTime SendDate
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Filled by the receiver thread and drained by the sender thread, in both cases under
        /// _sync.
        /// </summary>
        private List<DelaySendMessage> _delaySendMessageList;
        /// <summary>
        /// Static, so every RUPnPManager instance shares one lock.
        /// </summary>
        private static volatile object _sync = new object();

        private void RunDelaySender()
        {
            logger.Write(LogLevel.Trace, LogCategory, "Message Thread Start");

            // Reused across iterations and cleared after each pass, so each due message is sent
            // once.
            var goneMessages = new List<DelaySendMessage>();

            while (_isAlive)
            {
                try
                {
                    lock (_sync)
                    {
                        //アドレスとメッセージを変数に格納する
                        var now = DateTime.Now.Ticks;
                        foreach (var message in _delaySendMessageList)
                        {
                            // A message is due when its send time is strictly before now; one with
                            // a delay of 0 goes out on the next pass, about 10 ms later.
                            if (message.SendDate.Ticks < now)
                            {
                                goneMessages.Add(message);
                            }
                        }
                        //送信予約情報からメッセージを削除する
                        foreach (var message in goneMessages)
                        {
                            // Removal runs in a second loop because a List cannot be changed while
                            // a foreach over it is running.
                            _delaySendMessageList.Remove(message);
                        }
                    }

                    //goneMessagesに格納したメッセージをアドレスへ送信する
                    using (var sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        // Sending happens outside the lock, so the receiver can keep queueing
                        // while replies go out; one socket serves the whole batch.
                        foreach (var message in goneMessages)
                        {
                            try
                            {
                                logger.Write(LogLevel.Debug, LogCategory, "Reply to {0}-----------------------------\r\n{1}", message.EndPoint, message.Message);
                                sender.SendTo(Encoding.UTF8.GetBytes(message.Message), SocketFlags.None, message.EndPoint);
                            }
                            catch (ThreadAbortException)
                            {
                                // Abort is rethrown past the per-message catch, so the outer
                                // handler logs it and the thread ends.
                                throw;
                            }
                            catch (Exception e)
                            {
                                // Any other per-message failure is logged, and the rest of the
                                // batch is still sent.
                                logger.Write(LogLevel.Warn, LogCategory, "Caught exception in SSDP Message Thread", e, true);
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    logger.Write(LogLevel.Debug, LogCategory, "Message Thread Aborted.");
                    throw;
                }
                catch (Exception e)
                {
                    logger.Write(LogLevel.Warn, LogCategory, "Caught exception in SSDP Message Thread", e, true);
                }
                // Cleared even after an exception, so a failed batch is not retried.
                goneMessages.Clear();
                // The 10 ms poll interval bounds how late a due reply goes out.
                Thread.Sleep(10);
            }

            logger.Write(LogLevel.Trace, LogCategory, "Message Thread End");
        }

        private void RunReceiver()
        {
            logger.Write(LogLevel.Trace, LogCategory, "SSDP Receiver Thread Start");

            // 64 KiB holds any UDP datagram, so no message is cut short.
            byte[] receiveBytes = new byte[65536];
            int receiveBytesLength = 0;

            while (_isAlive)
            {
                try
                {
                    // Polling Available instead of blocking in ReceiveFrom lets the loop notice
                    // _isAlive turning false.
                    if (_listener.Available > 0)
                    {
                        EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                        // remoteEndPoint receives the sender's address, which becomes the unicast
                        // destination of the reply.
                        receiveBytesLength = _listener.ReceiveFrom(receiveBytes, SocketFlags.None, ref remoteEndPoint);
                        if (receiveBytesLength > 0)
                        {
                            var message = Encoding.UTF8.GetString(receiveBytes, 0, receiveBytesLength);
                            int delay = 0;
                            var responseMessage = ProcessSSDP(message, out delay);
                            // A null result means no reply: an M-SEARCH for an unlisted target, a
                            // NOTIFY or an unknown command.
                            if (responseMessage is null)
                            { 
                                //ブロードキャストやマルチキャストの受信（他機器のMSEARCH等）では
                                //メッセージを返信することは不要。
                                //つまり、メッセージ送信スレッドに送信用メッセージを挿入しなくてよい
                                continue; 
                            }

                            
                            // Only messages that produce a reply are logged, which keeps other
                            // devices' traffic out of the debug log.
                            logger.Write(LogLevel.Debug, LogCategory, "Receive from {0} ------------------------\r\n{1}", remoteEndPoint, message);

                            var delaySendMessage = new DelaySendMessage();
                            delaySendMessage.EndPoint = remoteEndPoint as IPEndPoint;
                            delaySendMessage.Message = responseMessage;
                            // The send time is local time plus the delay in seconds; the sender
                            // thread compares it against DateTime.Now.
                            delaySendMessage.SendDate = DateTime.Now.AddSeconds(delay);

                            lock (_sync)
                            {
                                _delaySendMessageList.Add(delaySendMessage);
                            }
                        }
                    }
                    // Also reached after a reply is queued. A message with no reply skips this
                    // sleep through continue and polls again at once.
                    Thread.Sleep(10);
                }
                catch (ThreadAbortException)
                {
                    logger.Write(LogLevel.Debug, LogCategory, "SSDP Thread Aborted.");
                    throw;
                }
                catch (Exception e)
                {
                    logger.Write(LogLevel.Warn, LogCategory, "Caught exception in SSDP", e, true);
                }
            }

            logger.Write(LogLevel.Trace, LogCategory, "SSDP Receiver Thread End");
        }

        private string ProcessSSDP(string receiveMessage, out int delay)
        {
            var ssdpHeader = SSDPHelper.ParseSSDPMessage(receiveMessage);
            string response = null;

            // Commands other than M-SEARCH and NOTIFY leave response null.
            switch (ssdpHeader["CommandType"])
            {
                case @"M-SEARCH":
                    response = ResponseDiscovery(ssdpHeader);
                    break;
                case @"NOTIFY":
                    response = ResponseNotify(ssdpHeader);
                    break;

            }

            /* MX: [必須] 
             * MX: xx [1]
             * Delay Time: xx秒 (MXの値から最大MX-1までの間となる数値、M-SEARCHにMXの指定がない場合は0.)
             */
            if (ssdpHeader.ContainsKey("MX"))
            {
                // MX 3 gives Next(2), so 0 or 1 plus one: a delay of 1 or 2 seconds. MX 1 gives
                // Next(0), which returns 0, so 1 second. A non-numeric MX gives 0.
                var mx = 0;
                if (int.TryParse(ssdpHeader["MX"], out mx))
                {
                    var random = new Random();
                    delay = random.Next(mx - 1) + 1;
                }
                else
                {
                    delay = 0;
                }
            }
            else
            {
                delay = 0;
            }

            // The delay is computed even when response is null; RunReceiver ignores it then.
            return response;
        }

        private string ResponseDiscovery(Dictionary<string, string> ssdpHeaders)
        {
            // ST is read with the indexer, so a search without an ST header throws
            // KeyNotFoundException, which RunReceiver logs as a warning.
            var target = ssdpHeaders["ST"];
            switch (target)
            {
                // All four accepted targets get the same reply, with ST echoed back and used as
                // the USN suffix.
                case Constants.SSDP_SEARCH_TYPE_ALL:
                case Constants.SSDP_SEARCH_TYPE_ROOT_DEVICE:
                case Constants.UPNP_DEVICE_TYPE_MEDIA_SERVER:
                case Constants.UPNP_SERVICE_TYPE_CONTENT_DIRECTORY_VER1:

                    // DMS情報
                    var context = RDLNAContext.CurrentContext;
                    var date = DLNAUtility.CurrentUTCString();
                    // LOCATION points at the device description on the HTTP server and is built
                    // from the same context values as the alive notification.
                    var location = string.Format(@"http://{0}:{1}/Description/Device", context.HostIPAddress, context.PublishedPort);

                    var headers = new Dictionary<string, string>();
                    headers.Add(@"CACHE-CONTROL", string.Format("max-age={0}", MAX_AGE));   // DLNAで必須
                    headers.Add(@"DATE", date);
                    headers.Add(@"EXT", string.Empty);
                    headers.Add(@"LOCATION", location);
                    headers.Add(@"SERVER", context.ServerName);
                    headers.Add(@"ST", target);
                    headers.Add(@"USN", string.Format("uuid:{0}::{1}", context.UniqueServerName, target));
                    
                    // The reply uses "HTTP/1.1 200 OK" as its status line.
                    return SSDPHelper.CreateSSDPMessage(
                        HTTP_OK,
                        headers);

                default:
                    // 何もしない
                    break;
            }

            // Any other search target gets no reply.
            return null;
        }

        private string ResponseNotify(Dictionary<string, string> ssdpHeader)
        {
            // NOTIFY messages from other devices, and this server's own looped-back ones, are not
            // answered.
            return null;
        }




    }
}
