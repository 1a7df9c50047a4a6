/*
 * Locates a receiver's event and talks to its servers. FindConsoleInfoByCode maps a code to an
 * event name through the real-time database, reads that event, stores it in ConsoleInternet and
 * returns a numeric status. FindStreamerForLanguage and SelectPlayerAsFloorChannel read the event
 * held by the shared GarvotoDeviceResources instance rather than this object's field.
 * SelectPlayerAsFloorChannel sends a selection message to the server addresses over unconnected
 * UDP. It then waits for the first reply that NewStreamersMessage accepts. The handler and the
 * waiting method share _waiter, _reply and _serverHosts, so only one selection should run at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json.Linq;
using Garvoto.Commons;
using Garvoto.Commons.Components;
using Garvoto.Receiver.Droid.Utils;
using RealTimeDatabase = Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase;

namespace Garvoto.Receiver.Droid.Server
{
    public class ServerFinder : IDisposable
    {
        private bool _running;
        private readonly object _locker = new object();
        public bool FindState;
        public FbEvent ConsoleInternet;
        private Waiter<string> _waiter;
        // A reply that came before the wait started (the waiter drops it).
        private string _reply;
        private List<string> _serverHosts;

        public ServerFinder()
        {
        }

        ~ServerFinder()
        {
            this.Dispose();
        }

        /// <summary>
        /// Only drops the cached event; the finalizer calls this too.
        /// </summary>
        public void Dispose()
        {
            this.ConsoleInternet = null;
        }

        /// <summary>
        /// Returns 200 when players can join, or when the event is readable but in no state matched
        /// below. It returns 506 when the event is playing but player availability is null, false
        /// or absent, 503 for "pause" and 504 for "square". Unreadable data gives 500 and any
        /// exception gives 1000. Each outcome also sets or clears ConsoleInternet, so callers read
        /// it after this returns. Each lookup waits up to 5000 ms.
        /// </summary>
        public int FindConsoleInfoByCode(string code)
        {
            try
            {
                System.Console.WriteLine("APP1->ServerFinder: Init FindConsoleInfoByCode");
                var sourceValue = RealTimeDatabase.FirebaseBaseMethods.GetValueJson(
                    $"MetaCodes/{code}", 5000
                );
                if (sourceValue == null || sourceValue.ConnectionState == false || sourceValue.Value == null)
                {
                    this.ConsoleInternet = null;
                    return 500;
                }
                // The code entry holds a JSON string, so the quotes are stripped, e.g. "\"evt1\""
                // becomes evt1 before building the Events/ path.
                string eventName = sourceValue.Value.Replace("\"", "");
                RealTimeDatabase.FirebaseValue<FbEvent> source = RealTimeDatabase.FirebaseBaseMethods.GetValue<FbEvent>(
                    $"Events/{eventName}", 5000
                );
                // The order of these checks matters, because the first state that matches sets the
                // status.
                if (source?.ConnectionState == true && source?.Value?.State == "play" &&
                    source?.Value?.DockerUp == true &&
                    source?.Value?.Connections?.PlayersAvailable == true)
                {
                    this.ConsoleInternet = source?.Value;
                    return 200;
                }

                if (source?.ConnectionState == true && source?.Value?.State == "play" &&
                    source?.Value?.DockerUp == true &&
                    (source?.Value?.Connections == null || source?.Value?.Connections?.PlayersAvailable == null ||
                     source?.Value?.Connections?.PlayersAvailable == false))
                {
                    this.ConsoleInternet = source?.Value;
                    return 506;
                }

                if (source?.ConnectionState == true && source?.Value?.State == "play" &&
                    source?.Value?.DockerUp == true)
                {
                    this.ConsoleInternet = source?.Value;
                    return 505;
                }

                if (source?.ConnectionState == true && source?.Value?.State == "pause")
                {
                    this.ConsoleInternet = source?.Value;
                    return 503;
                }

                if (source?.ConnectionState == true && source?.Value?.State == "square")
                {
                    this.ConsoleInternet = source?.Value;
                    return 504;
                }

                // Reached when the event is connected but no branch matched, e.g. state "play"
                // without DockerUp. It is also reached when the event could not be read, which
                // keeps 500.
                this.ConsoleInternet = null;
                return source?.ConnectionState == true ? 200 : 500;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"APP1->ServerFinder: Excepcion FindConsoleInfoByCode: {ex.Message}");
                ex.PrintStackTrace2();
                this.ConsoleInternet = null;
                return 1000;
            }
        }

        /// <summary>
        /// Returns the streamers for one language with only the external port filled, in random
        /// order. It gives an empty list when none match and null when no event is cached or the
        /// event has no connections.
        /// </summary>
        public List<JsHostStreamer> FindStreamerForLanguage(int idLanguage)
        {
            try
            {
                FbEvent fbConsole = GarvotoDeviceResources.GetInstance.ServerInfo.ConsoleInternet;
                if (fbConsole == null) return null;
                // Sorting on a fresh Guid per item shuffles the list, so callers that take the
                // first entry spread across streamers.
                return fbConsole.Connections.Streamers
                    .Where(p => p.IdLanguage == idLanguage)
                    .Select(p => new JsHostStreamer
                    {
                        IdLanguage = p.IdLanguage,
                        Local = new JsHost
                        {
                            Port = p.ExternalPort
                        }
                    }).OrderBy(x => Guid.NewGuid()).ToList();
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "FindStreamerForLanguage");
                return null;
            }
        }


        public bool SelectPlayerAsFloorChannel(int sourceId, int? port)
        {
            NetManager client = null;
            try
            {
                EventBasedNetListener listener = new EventBasedNetListener();
                NetDataWriter writer = new NetDataWriter();
                // Fresh waiter and cleared reply come before the handler is hooked, so a reply
                // from an earlier call cannot satisfy this one.
                _waiter = new Waiter<string>();
                _reply = null;
                listener.NetworkReceiveUnconnectedEvent += NewStreamersMessage;
                client = new NetManager(listener, "FIND_SERVER_GARVOTO")
                {
                    DisconnectTimeout = 5000,
                    DiscoveryEnabled = false,
                    MaxConnectAttempts = 10,
                    MergeEnabled = false,
                    PingInterval = 5000,
                    ReconnectDelay = 500,
                    ReuseAddress = true,
                    UnconnectedMessagesEnabled = true
                };
                client.Start();
                string data = new SourceSelection<int>(sourceId).JsonSerialize();
                writer.Put(data);
                List<string> ipservers = new List<string>();
                // Up to two targets, IPv4 then IPv6, taken from the shared cached event. If
                // neither exists, nothing is sent and the wait below times out.
                if (GarvotoDeviceResources.GetInstance.ServerInfo?.ConsoleInternet?.Connections?.IpsServer?.Ipv4 != null)
                {
                    ipservers.Add(GarvotoDeviceResources.GetInstance.ServerInfo?.ConsoleInternet?.Connections?.IpsServer
                        ?.Ipv4);
                }

                if (GarvotoDeviceResources.GetInstance.ServerInfo?.ConsoleInternet?.Connections?.IpsServer?.Ipv6 != null)
                {
                    ipservers.Add(GarvotoDeviceResources.GetInstance.ServerInfo?.ConsoleInternet?.Connections?.IpsServer
                        ?.Ipv6);
                }

                // port must be non-null. A null port throws here and the catch stops the client and
                // returns false.
                List<NetEndPoint> serverEndPoints = ipservers.Select(ip => new NetEndPoint(ip, port.Value)).ToList();
                // Hosts are recorded before any send so the handler can accept replies only from
                // these servers.
                _serverHosts = serverEndPoints.Select(e => e.Host).ToList();

                foreach (var serverEndPoint in serverEndPoints)
                {
                    // Each endpoint receives the same datagram twice. Since the first accepted
                    // reply wins, duplicate answers do not change the result.
                    client.SendUnconnectedMessage(writer, serverEndPoint);
                    client.SendUnconnectedMessage(writer, serverEndPoint);
                }

                bool state = true;
                // The listener only raises events while PollEvents runs, so a background loop
                // polls every 50 ms until state turns false after the wait.
                Task.Run(() =>
                {
                    while (state)
                    {
                        client?.PollEvents();
                        Thread.Sleep(50);
                    }
                });
                // A reply polled before the wait started is taken at once; else this waits up to
                // 2500 ms, and the first accepted reply wins. On timeout the value is null,
                // parsing throws, and the catch returns false.
                string incomingData = _reply ?? _waiter?.Wait(2500) ?? _reply;
                state = false;
                // Stopping before unhooking the handler ends deliveries, though a late reply can
                // still set fields that the next call resets.
                client.Stop();
                listener.NetworkReceiveUnconnectedEvent -= NewStreamersMessage;
                listener = null;
                client = null;
                writer = null;
                // The reply is JSON whose Result field is the answer, e.g. {"Result":true} returns
                // true, and a missing Result returns false.
                return JObject.Parse(incomingData)["Result"]?.ToObject<bool>() ?? false;
            }
            catch (Exception ex)
            {
                client?.Stop();
                BaseLogger.Log(ex, "SelectPlayerAsFloorChannel");
                return false;
            }
        }

        /// <summary>
        /// Ignores messages that are not of the default type and senders not among the hosts just
        /// targeted. An accepted sender also becomes the device's selected server IP.
        /// </summary>
        private void NewStreamersMessage(NetEndPoint remoteEndPoint, NetDataReader reader,
            UnconnectedMessageType messageType)
        {
            if (messageType == UnconnectedMessageType.Default)
            {
                List<string> serverHosts = _serverHosts;
                if (remoteEndPoint == null || serverHosts == null || !serverHosts.Contains(remoteEndPoint.Host))
                {
                    return;
                }

                if (GarvotoDeviceResources.GetInstance?.DeviceInfo != null)
                {
                    GarvotoDeviceResources.GetInstance.DeviceInfo.ServerIpSelected = remoteEndPoint.Host;
                }

                // Payload is a length-prefixed byte block that is unzipped into the reply string.
                var incomingData = reader.GetBytesWithLength().Unzip();
                // The first reply is kept so that one arriving before the wait begins is not lost.
                if (_reply == null) _reply = incomingData;
                _waiter?.Set(incomingData);
            }
        }
    }
}
