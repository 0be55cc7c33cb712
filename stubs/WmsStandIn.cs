// Stand-in for the WMS and the MES (one web API, base /api/WMS/): RequestInboundTask gives a new
// pallet the next free location "row-column-layer" of the rack of its station's roadway, and
// BakingFeedingBinding binds materials to an oven. Each request is printed with its answer.
namespace Stubs
{
    /// <summary>
    /// Locations are tried by row, then column, then layer from 1, and the first whose key of
    /// roadway plus location no stored pallet holds is taken. With 2 rows, 2 columns and 2 layers,
    /// the first two pallets of one roadway get 1-1-1 and 1-1-2. Stored pallets are never released,
    /// and a later binding for the same device replaces the earlier list.
    /// </summary>
    public class WmsStandIn
    {
        public record InboundRequest(string PalletCode, string Station);
        public record Material(string MaterialType, string BarCode);
        public record FeedingRequest(string Devid, List<Material> Materials);

        private readonly Dictionary<string, string> _stationRoadways;
        private readonly int _rows, _columns, _layers;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly Dictionary<string, List<Material>> _bindings = new Dictionary<string, List<Material>>();

        public WmsStandIn(Dictionary<string, string> stationRoadways, int rows, int columns, int layers)
        {
            _stationRoadways = stationRoadways;
            _rows = rows;
            _columns = columns;
            _layers = layers;
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/api/WMS/RequestInboundTask", (InboundRequest request) => Print("WMS  RequestInboundTask", request, RequestInboundTask(request)));
            app.MapPost("/api/WMS/BakingFeedingBinding", (FeedingRequest request) => Print("MES  BakingFeedingBinding", request, BakingFeedingBinding(request)));
        }

        private static object Print(string name, object request, object answer)
        {
            Console.WriteLine($"{name} {StandIns.Json(request)} -> {StandIns.Json(answer)}");
            return answer;
        }

        private object RequestInboundTask(InboundRequest request)
        {
            lock (_stored)
            {
                if (string.IsNullOrEmpty(request.PalletCode) || _stored.ContainsKey(request.PalletCode))
                {
                    return new { Status = false, Message = $"托盘【{request.PalletCode}】为空或已入库" };
                }
                if (!_stationRoadways.TryGetValue(request.Station ?? "", out var roadway))
                {
                    return new { Status = false, Message = $"站台【{request.Station}】不是入库站台" };
                }
                var location = (from row in Enumerable.Range(1, _rows)
                                from column in Enumerable.Range(1, _columns)
                                from layer in Enumerable.Range(1, _layers)
                                select $"{row}-{column}-{layer}")
                    .FirstOrDefault(x => !_stored.ContainsValue(roadway + " " + x));
                if (location == null)
                {
                    return new { Status = false, Message = $"巷道【{roadway}】已无空货位" };
                }
                _stored[request.PalletCode] = roadway + " " + location;
                return new { Status = true, Message = "", Data = new { TargetAddress = location, Roadway = roadway } };
            }
        }

        private object BakingFeedingBinding(FeedingRequest request)
        {
            if (string.IsNullOrEmpty(request.Devid) || request.Materials == null || request.Materials.Count == 0
                || request.Materials.Any(x => string.IsNullOrEmpty(x.BarCode)))
            {
                return new { Code = 1001, Message = "设备号、物料或条码为空" };
            }
            lock (_bindings)
            {
                _bindings[request.Devid] = request.Materials;
            }
            return new { Code = 1000, Message = $"{request.Materials.Count}个物料已绑定{request.Devid}" };
        }
    }
}
