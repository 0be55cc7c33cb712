// Stand-in for the PLC drivers: the PLCs are devices, so this client talks to the PLC memory
// stand-in of the stubs program, one TCP line per call:
//   R <DeviceCode> <address> <length>  ->  the bytes as hex
//   W <DeviceCode> <address> <hex>     ->  OK
// It is compiled into the program (src/GalviTix.csproj), not into the stubs program.
using System.Net.Sockets;
using System.Text;

namespace DORDEBEXWCS_Communicator
{
    public class PlcCommunicator : BaseCommunicator
    {
        private readonly string _deviceCode;
        private readonly string _host;
        private readonly int _port;

        public PlcCommunicator(string deviceCode, string host, int port)
        {
            _deviceCode = deviceCode;
            _host = host;
            _port = port;
        }

        public override byte[] Read(string address, int length) => Convert.FromHexString(Call($"R {_deviceCode} {address} {length}"));

        public override bool Write(string address, byte[] data) => Call($"W {_deviceCode} {address} {Convert.ToHexString(data)}") == "OK";

        private string Call(string line)
        {
            using var client = new TcpClient(_host, _port);
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var request = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(request, 0, request.Length);
            return reader.ReadLine()?.Trim() ?? throw new IOException($"PLC {_deviceCode} 无应答");
        }
    }
}
