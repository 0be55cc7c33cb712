/*
 * Shared static helpers: coloured console lines stamped with the time, a blocking JSON POST over
 * one shared HttpClient, and JSON serialization of any object.
 */
using System.Text;
using Newtonsoft.Json;

namespace DORDEBEXWCS_Core.Helper
{
    public static class ConsoleHelper
    {
        private static readonly object _lock = new object();

        public static void WriteInfoLine(string text, ConsoleColor color) => WriteLine(text, color);

        public static void WriteErrorLine(string text, ConsoleColor color) => WriteLine(text, color);

        private static void WriteLine(string text, ConsoleColor color)
        {
            // The lock keeps colour, text and reset of one line together, so lines from concurrent
            // callers don't take each other's colour.
            lock (_lock)
            {
                Console.ForegroundColor = color;
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {text}");
                Console.ResetColor();
            }
        }
    }

    public static class HttpHelper
    {
        private static readonly HttpClient _client = new HttpClient();

        /// <summary>
        /// Posts the JSON body and returns the reply body.
        /// </summary>
        public static string Post(string url, string json)
        {
            // .Result blocks the calling thread until the reply arrives. The body is returned
            // whatever the status code, since nothing here checks it.
            var response = _client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return response.Content.ReadAsStringAsync().Result;
        }
    }

    public static class JsonHelper
    {
        public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
    }
}
