using System.IO.Ports;
using System.Text;

namespace DORDEBEXWCS_Communicator
{
    /// <summary>
    /// A serial port: writes text commands and keeps the received chunks in Buffers.
    /// </summary>
    public class SerialPortCommunicator
    {
        private readonly SerialPort _port;

        public SerialPortCommunicator(string portName, int baudRate = 9600)
        {
            _port = new SerialPort(portName, baudRate) { WriteTimeout = 1000 };
            _port.DataReceived += (_, _) =>
            {
                var chunk = new byte[_port.BytesToRead];
                var count = _port.Read(chunk, 0, chunk.Length);
                lock (Buffers)
                {
                    Buffers.Add(chunk[..count]);
                }
            };
        }

        /// <summary>
        /// The chunks received and not yet taken by ToString.
        /// </summary>
        public List<byte[]> Buffers { get; } = new List<byte[]>();

        public void Write(string data, string end)
        {
            if (!_port.IsOpen)
            {
                _port.Open();
            }
            _port.Write(data + end);
        }

        /// <summary>
        /// The text received so far; the buffers are then cleared.
        /// </summary>
        public string ToString(Encoding encoding)
        {
            lock (Buffers)
            {
                var text = encoding.GetString(Buffers.SelectMany(x => x).ToArray());
                Buffers.Clear();
                return text;
            }
        }
    }
}
