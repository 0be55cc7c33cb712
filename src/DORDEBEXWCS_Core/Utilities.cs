using Newtonsoft.Json;

namespace DORDEBEXWCS_Core.Utilities
{
    public static class UtilConvert
    {
        public static string Serialize(object value) => JsonConvert.SerializeObject(value);
    }
}

namespace DORDEBEXWCS_Core.Extensions
{
    public static class ObjectExtension
    {
        /// <summary>
        /// The value as int: an enum gives its number, text that is no number gives 0.
        /// </summary>
        public static int ObjToInt(this object value)
        {
            if (value is Enum)
            {
                return Convert.ToInt32(value);
            }
            return int.TryParse(value?.ToString(), out var result) ? result : 0;
        }
    }
}
