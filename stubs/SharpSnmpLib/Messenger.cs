// Part of the stand-in for the Lextm.SharpSnmpLib package: sending SNMP v1/v2c GET and GETNEXT
// requests over UDP and waiting for the matching answer (namespace Lextm.SharpSnmpLib.Messaging).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>No answer came within the timeout.</summary>
    public sealed class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message) { }
    }

    public static class Messenger
    {
        private static int _lastRequestId = new Random().Next(1, 1 << 30);

        /// <summary>A fresh positive request id for each call.</summary>
        public static int NextRequestId => Interlocked.Increment(ref _lastRequestId) & int.MaxValue;

        /// <summary>GET of the variables; returns the answer's variables. A non-zero error status in
        /// the answer (e.g. v1 noSuchName) throws; no answer within timeout ms throws TimeoutException.</summary>
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            int requestId = NextRequestId;
            byte[] request = Ber.EncodeRequest(Ber.GetRequest, requestId, version, community, variables);
            var answer = Exchange(request, requestId, endpoint, timeout);
            if (answer.ErrorStatus.ToInt32() != 0)
                throw new InvalidOperationException($"SNMP error status {answer.ErrorStatus} from {endpoint}.");
            return answer.Variables;
        }

        /// <summary>Sends the encoded request and waits for the Response with the same request id.</summary>
        internal static ResponseMessage Exchange(byte[] request, int requestId, IPEndPoint endpoint, int timeout)
        {
            using (var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SendTo(request, endpoint);
                var buffer = new byte[65536];
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                while (true)
                {
                    int left = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
                    if (left <= 0 || !socket.Poll(left * 1000, SelectMode.SelectRead))
                        throw new TimeoutException($"No SNMP answer from {endpoint} within {timeout} ms.");
                    EndPoint from = new IPEndPoint(endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    int n = socket.ReceiveFrom(buffer, ref from);
                    var answer = Ber.DecodeResponse(buffer, n);
                    if (answer != null && answer.RequestId == requestId) return answer;
                }
            }
        }
    }

    public sealed class GetNextRequestMessage
    {
        private readonly byte[] _bytes;
        private readonly int _requestId;

        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            _requestId = requestId;
            _bytes = Ber.EncodeRequest(Ber.GetNextRequest, requestId, version, community, variables);
        }

        /// <summary>Sends the request and returns the answer whatever its error status.</summary>
        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) => Messenger.Exchange(_bytes, _requestId, receiver, timeout);
    }

    internal sealed class ResponseMessage : ISnmpMessage, ISnmpPdu
    {
        public ResponseMessage(int requestId, int errorStatus, IList<Variable> variables)
        {
            RequestId = requestId;
            ErrorStatus = new Integer32(errorStatus);
            Variables = variables;
        }

        public int RequestId { get; }
        public Integer32 ErrorStatus { get; }
        public IList<Variable> Variables { get; }
        public ISnmpPdu Pdu() => this;
    }
}
