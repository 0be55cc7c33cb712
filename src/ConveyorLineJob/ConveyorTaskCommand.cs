/*
 * Holds a conveyor command's handshake flag and barcode, plus one static string list shared across
 * all code.
 */
using System.Collections.Generic;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.DeviceBase;

namespace GalviTix.ConveyorLineJob
{
    public class ConveyorTaskCommand
    {
        public bool HandShake { get; set; }

        /// <summary>
        /// Barcode is marked with a data length of 20.
        /// </summary>
        [DataLength(20)]
        public string Barcodest { get; set; }
    }
    public class DBLine
    {
        public static List<string> ListDBdata;
    }

}
