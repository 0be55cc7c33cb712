using System.Buffers.Binary;
using System.Text;

namespace DORDEBEXWCS_Communicator
{
    /// <summary>
    /// Raw reads and writes of a PLC, with typed values on top: bool and byte take one byte,
    /// short/ushort two and int four (big-endian), a string is S7 text (max length, length, ASCII).
    /// </summary>
    public abstract class BaseCommunicator
    {
        /// <summary>
        /// When true, every typed write is read back and compared.
        /// </summary>
        public bool IsReadAfterWrite { get; set; } = true;

        public abstract byte[] Read(string address, int length);

        public abstract bool Write(string address, byte[] data);

        public T Read<T>(string address) => (T)ReadValue(address, typeof(T));

        public bool Write<T>(string address, T value) => WriteValue(address, value);

        public object ReadValue(string address, Type type)
        {
            if (type == typeof(string))
            {
                int max = Read(address, 2)[0];
                var text = Read(address, max + 2);
                return Encoding.ASCII.GetString(text, 2, Math.Min(text[1], max));
            }
            var data = Read(address, SizeOf(type));
            if (type == typeof(bool)) return data[0] != 0;
            if (type == typeof(byte)) return data[0];
            if (type == typeof(short)) return BinaryPrimitives.ReadInt16BigEndian(data);
            if (type == typeof(ushort)) return BinaryPrimitives.ReadUInt16BigEndian(data);
            return BinaryPrimitives.ReadInt32BigEndian(data);
        }

        /// <summary>
        /// Writes the value in the form of its type; stringLength is the max length of a string.
        /// </summary>
        public bool WriteValue(string address, object value, int stringLength = 254)
        {
            byte[] data;
            switch (value)
            {
                case bool b: data = new[] { (byte)(b ? 1 : 0) }; break;
                case byte b: data = new[] { b }; break;
                case short s: data = new byte[2]; BinaryPrimitives.WriteInt16BigEndian(data, s); break;
                case ushort s: data = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(data, s); break;
                case int i: data = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(data, i); break;
                default:
                    var text = Encoding.ASCII.GetBytes(value?.ToString() ?? "");
                    data = new byte[stringLength + 2];
                    data[0] = (byte)stringLength;
                    data[1] = (byte)Math.Min(text.Length, stringLength);
                    Array.Copy(text, 0, data, 2, data[1]);
                    break;
            }
            if (!Write(address, data))
            {
                return false;
            }
            return !IsReadAfterWrite || Read(address, data.Length).SequenceEqual(data);
        }

        private static int SizeOf(Type type)
        {
            if (type == typeof(bool) || type == typeof(byte)) return 1;
            if (type == typeof(short) || type == typeof(ushort)) return 2;
            if (type == typeof(int)) return 4;
            throw new NotSupportedException($"不支持的数据类型 {type.Name}");
        }
    }
}
