using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Stubs
{
    /// <summary>
    /// Starts the web stand-ins (RCS, WMS/MES) on one address; port 0 takes a free one, which
    /// the app's Urls then name.
    /// </summary>
    public static class StandIns
    {
        private static readonly JsonSerializerOptions _print = new JsonSerializerOptions { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

        /// <summary>
        /// A request or an answer as readable JSON for the stand-ins' lines.
        /// </summary>
        public static string Json(object value) => JsonSerializer.Serialize(value, _print);

        public static async Task<WebApplication> StartWebAsync(string url)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add(url);
            new RcsStandIn().Map(app);
            new WmsStandIn(new Dictionary<string, string> { ["1001"] = "SC01" }, rows: 2, columns: 20, layers: 5).Map(app);
            await app.StartAsync();
            return app;
        }
    }
}
