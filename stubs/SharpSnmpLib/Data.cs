// Stand-in for the data types of the Lextm.SharpSnmpLib package: SNMP versions, value types,
// object identifiers and variable bindings, with only the members that 002 and 003 call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    public enum VersionCode
    {
        V1 = 0,
        V2 = 1,
    }

    /// <summary>BER tags of the values an SNMP answer carries.</summary>
    public enum SnmpType
    {
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Opaque = 0x44,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82,
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
        string ToString();
    }

    /// <summary>A decoded answer.</summary>
    public interface ISnmpMessage
    {
        ISnmpPdu Pdu();
    }

    /// <summary>The PDU of an answer: its error status and its variable bindings.</summary>
    public interface ISnmpPdu
    {
        Integer32 ErrorStatus { get; }
        IList<Variable> Variables { get; }
    }

    public sealed class Integer32 : ISnmpData
    {
        private readonly int _value;
        internal Integer32(int value) { _value = value; }
        public SnmpType TypeCode => SnmpType.Integer32;
        public int ToInt32() => _value;
        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class OctetString : ISnmpData
    {
        /// <summary>Turns the raw bytes into text in ToString (and a string into bytes).</summary>
        public static Encoding DefaultEncoding { get; set; } = Encoding.UTF8;

        private readonly byte[] _raw;
        public OctetString(string text) { _raw = DefaultEncoding.GetBytes(text); }
        internal OctetString(byte[] raw) { _raw = raw; }
        internal byte[] GetRaw() => _raw;
        public SnmpType TypeCode => SnmpType.OctetString;
        public override string ToString() => DefaultEncoding.GetString(_raw, 0, _raw.Length);
    }

    public sealed class ObjectIdentifier : ISnmpData, IComparable<ObjectIdentifier>, IEquatable<ObjectIdentifier>
    {
        private readonly uint[] _arcs;

        /// <summary>From dotted text; a leading dot is allowed.</summary>
        public ObjectIdentifier(string dotted)
            : this(dotted.Trim().TrimStart('.').Split('.').Select(a => uint.Parse(a, CultureInfo.InvariantCulture)).ToArray())
        {
        }

        public ObjectIdentifier(uint[] arcs)
        {
            if (arcs.Length < 2) throw new ArgumentException("An OID has at least two arcs.", nameof(arcs));
            _arcs = (uint[])arcs.Clone();
        }

        public SnmpType TypeCode => SnmpType.ObjectIdentifier;
        public uint[] ToNumerical() => (uint[])_arcs.Clone();

        /// <summary>Lexicographic order of the arcs, the order of a GETNEXT walk.</summary>
        public int CompareTo(ObjectIdentifier other)
        {
            if (other == null) return 1;
            int n = Math.Min(_arcs.Length, other._arcs.Length);
            for (int i = 0; i < n; i++)
                if (_arcs[i] != other._arcs[i]) return _arcs[i] < other._arcs[i] ? -1 : 1;
            return _arcs.Length.CompareTo(other._arcs.Length);
        }

        public bool Equals(ObjectIdentifier other) => CompareTo(other) == 0;
        public override bool Equals(object obj) => obj is ObjectIdentifier o && Equals(o);
        public override int GetHashCode() => _arcs.Aggregate(17, (h, a) => h * 31 + (int)a);
        public override string ToString() => string.Join(".", _arcs.Select(a => a.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>The other values of an answer: NULL, IpAddress, the unsigned numbers, Opaque and the
    /// v2c exceptions, kept as their type and their text.</summary>
    internal sealed class SimpleData : ISnmpData
    {
        private readonly string _text;
        public SimpleData(SnmpType type, string text) { TypeCode = type; _text = text; }
        public SnmpType TypeCode { get; }
        public override string ToString() => _text;
    }

    public sealed class Variable
    {
        /// <summary>A binding to ask for: the OID with a NULL value.</summary>
        public Variable(ObjectIdentifier id) : this(id, new SimpleData(SnmpType.Null, "Null")) { }
        internal Variable(ObjectIdentifier id, ISnmpData data) { Id = id; Data = data; }
        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }
        public override string ToString() => Id + " = " + Data;
    }
}
