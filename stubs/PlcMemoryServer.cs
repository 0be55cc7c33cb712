// Stand-in for the PLCs (devices): a memory kept per device and address, served over TCP,
// one line per call:
//   R <DeviceCode> <address> <length>  ->  the bytes as hex, zeros where nothing was written
//   W <DeviceCode> <address> <hex>     ->  OK
// Anyone can play the device: printf 'W TSJ01 DB1002.1600 01\n' | nc -q1 127.0.0.1 6000
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    /// <summary>
    /// Keeps each write under the key of device code plus address, so a read sees it only at that
    /// exact address, unlike a PLC, where overlapping addresses share bytes; each connection is
    /// served on its own task, and malformed lines get the usage text.
    /// </summary>
    public class PlcMemoryServer
    {
        private readonly ConcurrentDictionary<string, byte[]> _memory = new ConcurrentDictionary<string, byte[]>();
        private readonly TcpListener _listener;

        public PlcMemoryServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var answer = Handle(line.Trim());
                    Console.WriteLine($"PLC  {line.Trim()} -> {answer}");
                    writer.WriteLine(answer);
                }
            }
        }

        private string Handle(string line)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (parts.Length >= 4 && parts[0] == "R")
                {
                    var data = new byte[int.Parse(parts[3])];
                    if (_memory.TryGetValue(parts[1] + " " + parts[2], out var stored))
                    {
                        Array.Copy(stored, data, Math.Min(stored.Length, data.Length));
                    }
                    return Convert.ToHexString(data);
                }
                if (parts.Length >= 3 && parts[0] == "W")
                {
                    _memory[parts[1] + " " + parts[2]] = Convert.FromHexString(parts.Length > 3 ? parts[3] : "");
                    return "OK";
                }
            }
            catch (FormatException)
            {
            }
            return "ERR usage: R <DeviceCode> <address> <length> | W <DeviceCode> <address> <hex>";
        }
    }
}
