/*
 * Posts baking feeding bindings to the MES service as JSON and reads back a MESback result, using
 * one shared HttpClient whose base address comes from the MESAPIAddress setting.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using DORDEBEXWCS_Core;

namespace GalviTix
{
    public class MESAPIInvoke
    {
        /// <summary>
        /// Created once when the class is first used; a missing or malformed MESAPIAddress setting
        /// makes the Uri constructor throw, so the type fails to initialize.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient()
        {
               
            BaseAddress = new Uri(AppSettings.Configuration["MESAPIAddress"]),

            DefaultRequestHeaders =
                {
                    Accept= { new MediaTypeWithQualityHeaderValue("application/json") },
                    UserAgent={ new ProductInfoHeaderValue("MESClient", "1.0") }
                }
        };

        /// <summary>
        /// 上下料绑定
        /// </summary>
        /// <returns></returns>
        public static MESback BakingFeedingBinding(string devId, List<BakingClass> materials)
        {
            BakingFeedingClass feedClass = new BakingFeedingClass
            {
                Devid = devId,
                Materials = materials
            };

            // Blocks on Result; the relative path is resolved against the base address, and a
            // non-success status throws on the next line instead of returning a result.
            var response = _client.PostAsJsonAsync<BakingFeedingClass>("BakingFeedingBinding", feedClass).Result;
            response.EnsureSuccessStatusCode();

            var content = response.Content.ReadFromJsonAsync<MESback>().Result;

            return content;
        }
    }

    /// <summary>
    /// Per its own comment, Code 1000 means success; BakingFeedingBinding returns any other code as
    /// a normal result, so callers must check it.
    /// </summary>
    public class MESback
    {
        /// <summary>
        /// 1000正常，其他字错误信息
        /// </summary>
        public int Code { get; set; }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string Message { get; set; }

        public string MaterialType { get; set; }
        public string BarCode { get; set; }
        public string ProcessName { get; set; }
    }
}
