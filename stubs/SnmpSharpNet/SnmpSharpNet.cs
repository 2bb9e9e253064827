// Stand-in for the SnmpSharpNet library, which no registry here serves: only the SNMP v1/v2c
// message members that Worker.DoWorker calls, reading and writing BER through System.Formats.Asn1.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Net;
using System.Numerics;
using System.Text;

namespace SnmpSharpNet
{
    public enum SnmpVersion
    {
        Ver1 = 0,
        Ver2 = 1
    }

    public enum PduType
    {
        /// <summary>
        /// The values here are the context tag numbers, 0 for Get. SnmpSharpNet's PduType values
        /// are the whole tag bytes instead, such as 0xA0 for Get.
        /// </summary>
        Get = 0,
        GetNext = 1,
        Response = 2
    }

    /// <summary>
    /// A value in a variable binding; each kind writes itself with its own BER tag.
    /// </summary>
    public abstract class AsnType
    {
        internal abstract void Write(AsnWriter writer);

        internal static AsnType Read(AsnReader reader)
        {
            Asn1Tag tag = reader.PeekTag();
            if (tag.TagClass == TagClass.Application)
            {
                if (tag.TagValue == 0)
                {
                    return new IpAddress(new IPAddress(reader.ReadOctetString(tag)).ToString());
                }
                BigInteger number = reader.ReadInteger(tag);
                // Every application tag except 0 and 3 becomes a Counter32 here. So a Gauge32 or
                // Counter64 value reads as Counter32, and a Counter64 above the uint range throws
                // in the parse. SnmpSharpNet has separate Gauge32 and Counter64 types.
                return tag.TagValue == 3 ? (AsnType)new TimeTicks((uint)number) : new Counter32(number.ToString());
            }
            if (tag.HasSameClassAndValue(Asn1Tag.Integer))
            {
                return new Integer32((int)reader.ReadInteger());
            }
            if (tag.HasSameClassAndValue(Asn1Tag.PrimitiveOctetString))
            {
                return new OctetString(reader.ReadOctetString());
            }
            if (tag.HasSameClassAndValue(Asn1Tag.ObjectIdentifier))
            {
                return new Oid(reader.ReadObjectIdentifier());
            }
            // Any other tag reaches ReadNull and throws, including the SNMPv2 noSuchObject and
            // endOfMibView markers. SnmpSharpNet gives those markers value types of their own.
            reader.ReadNull();
            return new Null();
        }
    }

    public class Null : AsnType
    {
        internal override void Write(AsnWriter writer)
        {
            writer.WriteNull();
        }
    }

    public class Integer32 : AsnType
    {
        private readonly int value;

        public Integer32(int value)
        {
            this.value = value;
        }

        internal override void Write(AsnWriter writer)
        {
            writer.WriteInteger(value);
        }
    }

    public class OctetString : AsnType
    {
        private readonly byte[] value;

        public OctetString(string value)
        {
            this.value = Encoding.UTF8.GetBytes(value);
        }

        public OctetString(byte[] value)
        {
            this.value = value;
        }

        internal override void Write(AsnWriter writer)
        {
            writer.WriteOctetString(value);
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(value);
        }
    }

    public class Oid : AsnType
    {
        private readonly string value;

        public Oid(string value)
        {
            this.value = value;
        }

        internal override void Write(AsnWriter writer)
        {
            writer.WriteObjectIdentifier(value);
        }

        public override string ToString()
        {
            return value;
        }
    }

    public class IpAddress : AsnType
    {
        private readonly byte[] value;

        public IpAddress(string value)
        {
            this.value = IPAddress.Parse(value).GetAddressBytes();
        }

        internal override void Write(AsnWriter writer)
        {
            writer.WriteOctetString(value, new Asn1Tag(TagClass.Application, 0));
        }
    }

    public class Counter32 : AsnType
    {
        private readonly uint value;

        public Counter32(string value)
        {
            this.value = uint.Parse(value);
        }

        internal override void Write(AsnWriter writer)
        {
            writer.WriteInteger(value, new Asn1Tag(TagClass.Application, 1));
        }
    }

    public class TimeTicks : AsnType
    {
        private readonly uint value;

        public TimeTicks(uint value)
        {
            this.value = value;
        }

        internal override void Write(AsnWriter writer)
        {
            writer.WriteInteger(value, new Asn1Tag(TagClass.Application, 3));
        }
    }

    public class Vb
    {
        public Oid Oid { get; set; }
        public AsnType Value { get; set; } = new Null();
    }

    public class Pdu
    {
        public PduType Type { get; set; }
        public int RequestId { get; set; }
        public int ErrorStatus { get; set; }
        public List<Vb> VbList { get; } = new List<Vb>();
    }

    /// <summary>
    /// SEQUENCE { version, community, PDU }; the PDU's context tag is its type.
    /// </summary>
    public abstract class SnmpPacket
    {
        private readonly SnmpVersion packetVersion;

        protected SnmpPacket(SnmpVersion version, string community)
        {
            packetVersion = version;
            Version = version;
            Community = new OctetString(community);
        }

        public SnmpVersion Version { get; private set; }
        public OctetString Community { get; private set; }
        public Pdu Pdu { get; private set; } = new Pdu();

        public void decode(byte[] buffer, int length)
        {
            AsnReader message = new AsnReader(new ReadOnlyMemory<byte>(buffer, 0, length), AsnEncodingRules.BER).ReadSequence();
            Version = (SnmpVersion)(int)message.ReadInteger();
            Community = new OctetString(message.ReadOctetString());
            Asn1Tag tag = message.PeekTag();
            AsnReader pdu = message.ReadSequence(tag);
            Pdu = new Pdu();
            Pdu.Type = (PduType)tag.TagValue;
            Pdu.RequestId = (int)pdu.ReadInteger();
            Pdu.ErrorStatus = (int)pdu.ReadInteger();
            // The error index is read and dropped, and encode writes 0 in its place.
            // SnmpSharpNet's Pdu keeps it as ErrorIndex.
            pdu.ReadInteger();
            AsnReader bindings = pdu.ReadSequence();
            while (bindings.HasData)
            {
                AsnReader binding = bindings.ReadSequence();
                Vb vb = new Vb();
                vb.Oid = new Oid(binding.ReadObjectIdentifier());
                vb.Value = AsnType.Read(binding);
                Pdu.VbList.Add(vb);
            }
        }

        public byte[] encode()
        {
            AsnWriter writer = new AsnWriter(AsnEncodingRules.BER);
            using (writer.PushSequence())
            {
                writer.WriteInteger((int)packetVersion);
                Community.Write(writer);
                Asn1Tag tag = new Asn1Tag(TagClass.ContextSpecific, (int)Pdu.Type, true);
                using (writer.PushSequence(tag))
                {
                    writer.WriteInteger(Pdu.RequestId);
                    writer.WriteInteger(Pdu.ErrorStatus);
                    writer.WriteInteger(0);
                    using (writer.PushSequence())
                    {
                        foreach (Vb vb in Pdu.VbList)
                        {
                            using (writer.PushSequence())
                            {
                                vb.Oid.Write(writer);
                                vb.Value.Write(writer);
                            }
                        }
                    }
                }
            }
            return writer.Encode();
        }
    }

    public class SnmpV1Packet : SnmpPacket
    {
        public SnmpV1Packet()
            : this("")
        {
        }

        public SnmpV1Packet(string community)
            : base(SnmpVersion.Ver1, community)
        {
        }
    }

    public class SnmpV2Packet : SnmpPacket
    {
        public SnmpV2Packet()
            : base(SnmpVersion.Ver2, "")
        {
        }
    }
}
