// Part of the stand-in for the Lextm.SharpSnmpLib package: BER encoding of SNMP v1/v2c GetRequest and
// GetNextRequest messages and decoding of their Response.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace Lextm.SharpSnmpLib
{
    internal static class Ber
    {
        public const byte GetRequest = 0xA0, GetNextRequest = 0xA1, Response = 0xA2;
        private const byte Sequence = 0x30;

        /// <summary>message = SEQUENCE { version, community, PDU { request-id, 0, 0, SEQUENCE OF { oid, NULL } } }</summary>
        public static byte[] EncodeRequest(byte pduTag, int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            var bindings = new MemoryStream();
            foreach (var v in variables)
                Tlv(bindings, Sequence, Concat(EncodeOid(v.Id), new byte[] { (byte)SnmpType.Null, 0 }));
            var pdu = new MemoryStream();
            Tlv(pdu, (byte)SnmpType.Integer32, EncodeInt(requestId));
            Tlv(pdu, (byte)SnmpType.Integer32, EncodeInt(0));
            Tlv(pdu, (byte)SnmpType.Integer32, EncodeInt(0));
            Tlv(pdu, Sequence, bindings.ToArray());
            var body = new MemoryStream();
            Tlv(body, (byte)SnmpType.Integer32, EncodeInt((int)version));
            Tlv(body, (byte)SnmpType.OctetString, community.GetRaw());
            Tlv(body, pduTag, pdu.ToArray());
            var message = new MemoryStream();
            Tlv(message, Sequence, body.ToArray());
            return message.ToArray();
        }

        private static byte[] Concat(byte[] a, byte[] b) => a.Concat(b).ToArray();

        private static void Tlv(Stream s, byte tag, byte[] content)
        {
            s.WriteByte(tag);
            int n = content.Length;
            if (n < 0x80) s.WriteByte((byte)n);
            else
            {
                var len = new List<byte>();
                for (; n > 0; n >>= 8) len.Insert(0, (byte)n);
                s.WriteByte((byte)(0x80 | len.Count));
                s.Write(len.ToArray(), 0, len.Count);
            }
            s.Write(content, 0, content.Length);
        }

        private static byte[] EncodeInt(int value)
        {
            var bytes = new List<byte>(BitConverter.GetBytes(value).Reverse());
            // Drop leading bytes that only repeat the sign.
            while (bytes.Count > 1 && ((bytes[0] == 0 && bytes[1] < 0x80) || (bytes[0] == 0xFF && bytes[1] >= 0x80)))
                bytes.RemoveAt(0);
            return bytes.ToArray();
        }

        private static byte[] EncodeOid(ObjectIdentifier oid)
        {
            uint[] arcs = oid.ToNumerical();
            var content = new List<byte>();
            var subIds = new[] { arcs[0] * 40 + arcs[1] }.Concat(arcs.Skip(2));
            foreach (uint sub in subIds)
            {
                var chunk = new List<byte> { (byte)(sub & 0x7F) };
                for (uint rest = sub >> 7; rest > 0; rest >>= 7) chunk.Insert(0, (byte)(0x80 | (rest & 0x7F)));
                content.AddRange(chunk);
            }
            var s = new MemoryStream();
            Tlv(s, (byte)SnmpType.ObjectIdentifier, content.ToArray());
            return s.ToArray();
        }

        /// <summary>Decodes a Response message; null when the bytes are no Response of this shape.</summary>
        public static Messaging.ResponseMessage DecodeResponse(byte[] data, int length)
        {
            try
            {
                int pos = 0;
                var message = Read(data, ref pos, length);
                if (message.Tag != Sequence) return null;
                pos = message.Start;
                Read(data, ref pos, message.End); // version
                Read(data, ref pos, message.End); // community
                var pdu = Read(data, ref pos, message.End);
                if (pdu.Tag != Response) return null;
                pos = pdu.Start;
                int requestId = (int)Signed(data, Read(data, ref pos, pdu.End));
                int errorStatus = (int)Signed(data, Read(data, ref pos, pdu.End));
                Read(data, ref pos, pdu.End); // error index
                var list = Read(data, ref pos, pdu.End);
                var variables = new List<Variable>();
                for (pos = list.Start; pos < list.End;)
                {
                    var binding = Read(data, ref pos, list.End);
                    int p = binding.Start;
                    var id = Read(data, ref p, binding.End);
                    var value = Read(data, ref p, binding.End);
                    variables.Add(new Variable(DecodeOid(data, id), DecodeValue(data, value)));
                }
                return new Messaging.ResponseMessage(requestId, errorStatus, variables);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException || e is FormatException)
            {
                return null;
            }
        }

        private struct Element
        {
            public byte Tag;
            public int Start, End;
        }

        private static Element Read(byte[] data, ref int pos, int limit)
        {
            byte tag = data[pos++];
            int length = data[pos++];
            if (length >= 0x80)
            {
                int count = length & 0x7F;
                if (count == 0 || count > 3) throw new FormatException("Unsupported BER length.");
                length = 0;
                for (int i = 0; i < count; i++) length = (length << 8) | data[pos++];
            }
            if (pos + length > limit) throw new FormatException("BER element runs past its container.");
            var e = new Element { Tag = tag, Start = pos, End = pos + length };
            pos = e.End;
            return e;
        }

        private static long Signed(byte[] data, Element e)
        {
            if (e.End - e.Start > 8) throw new FormatException("Integer too long.");
            long value = e.End > e.Start && data[e.Start] >= 0x80 ? -1 : 0;
            for (int i = e.Start; i < e.End; i++) value = (value << 8) | data[i];
            return value;
        }

        private static ulong Unsigned(byte[] data, Element e)
        {
            ulong value = 0;
            for (int i = e.Start; i < e.End; i++) value = checked(value * 256 + data[i]);
            return value;
        }

        private static ObjectIdentifier DecodeOid(byte[] data, Element e)
        {
            var subIds = new List<uint>();
            uint current = 0;
            for (int i = e.Start; i < e.End; i++)
            {
                current = checked(current * 128 + (uint)(data[i] & 0x7F));
                if (data[i] < 0x80) { subIds.Add(current); current = 0; }
            }
            uint first = subIds[0];
            uint a = first < 80 ? first / 40 : 2;
            var arcs = new List<uint> { a, first - a * 40 };
            arcs.AddRange(subIds.Skip(1));
            return new ObjectIdentifier(arcs.ToArray());
        }

        private static ISnmpData DecodeValue(byte[] data, Element e)
        {
            var type = (SnmpType)e.Tag;
            byte[] raw = new byte[e.End - e.Start];
            Array.Copy(data, e.Start, raw, 0, raw.Length);
            switch (type)
            {
                case SnmpType.Integer32: return new Integer32(checked((int)Signed(data, e)));
                case SnmpType.OctetString: return new OctetString(raw);
                case SnmpType.ObjectIdentifier: return DecodeOid(data, e);
                // Null, IPAddress, Counter32, Gauge32, TimeTicks and Counter64 all come back as
                // SimpleData holding text here. SharpSnmpLib has its own class for each (Null, IP,
                // Counter32, Gauge32, TimeTicks, Counter64).
                case SnmpType.Null: return new SimpleData(type, "Null");
                case SnmpType.IPAddress: return new SimpleData(type, new IPAddress(raw).ToString());
                case SnmpType.Counter32:
                case SnmpType.Gauge32:
                case SnmpType.TimeTicks:
                case SnmpType.Counter64:
                    return new SimpleData(type, Unsigned(data, e).ToString(CultureInfo.InvariantCulture));
                case SnmpType.NoSuchObject: return new SimpleData(type, "noSuchObject");
                case SnmpType.NoSuchInstance: return new SimpleData(type, "noSuchInstance");
                case SnmpType.EndOfMibView: return new SimpleData(type, "endOfMibView");
                default: return new SimpleData(type, BitConverter.ToString(raw).Replace('-', ' '));
            }
        }
    }
}
