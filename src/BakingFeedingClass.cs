/*
 * Holds a device id with a list of material type and barcode pairs; BakingClass lists are passed
 * to MESAPIInvoke.BakingFeedingBinding.
 */
using System.Collections.Generic;

namespace GalviTix
{
    public class BakingFeedingClass
    {
        public string Devid { get; set; }
        public List<BakingClass> Materials { get; set; }
    }
    public class BakingClass
    {
        public string MaterialType { get; set; }
        public string BarCode { get; set; }

    }
}
