/*
 * Drives a serial device by sending one command per configured item and moving each item between a
 * Set state and a Get state according to the data that comes back. The state is the text "Set" or
 * "Get" kept in each item's DeviceProParamName. Command and expected reply strings come from the
 * device's protocol details, looked up by parameter name and detail type. For each item, the loop
 * settles the state, sends the matching command, then checks any buffered data for the child code
 * followed by the expected result value.
 */
using Quartz;
using DORDEBEXWCS_QuartzJob;
using Microsoft.Extensions.DependencyInjection;
using DORDEBEXWCS_Communicator;
using DORDEBEXWCS_QuartzJob.DTO;
using System.Text;
namespace GalviTix
{
    /// <summary>
    /// Quartz does not start another run of this job for the same job key while one is still
    /// running, so two runs cannot interleave commands.
    /// </summary>
    [DisallowConcurrentExecution]
    public class SerialPortJob : JobBase, IJob
    {
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// In the code shown, only the member names matter: they are compared as strings through
        /// ToString and nameof, and their numeric values are not read.
        /// </summary>
        public enum CommandType
        {
            None = 0,
            Get = 1,
            Set = 2,
        }
        public enum CommandResult
        {
            SetOK = 0,
            GetOK = 1,
            GetError = 2,
        }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                var device = (SerialPortDevice)context.JobDetail.JobDataMap.Get("JobParams");
                if (device != null)
                {
                    foreach (DeviceProDTO item in device.DeviceProDTOs)
                    {
                        #region 
                        // An item in any other state starts in Set, whose command is sent below.
                        // This happens only if a Set command is configured in the protocol details.
                        if (item.DeviceProParamName != CommandType.Get.ToString())
                        {
                            if (item.DeviceProParamName != CommandType.Set.ToString())
                            {
                                // If no Set command is configured, the item keeps its state. It
                                // then matches neither branch below, sends nothing, and cannot
                                // change state this pass.
                                var commandType = device.DeviceProtocolDetailDTOs.FirstOrDefault(x => x.DeviceProParamName == nameof(CommandType) && x.ProtocolDetailType == nameof(CommandType.Set));
                                if (commandType != null)
                                {
                                    item.DeviceProParamName = CommandType.Set.ToString();
                                }

                            }
                        }

                        #endregion

                        #region 
                        if (CommandType.Get.ToString() == item.DeviceProParamName)
                        {
                            var commandType = device.DeviceProtocolDetailDTOs.FirstOrDefault(x => x.DeviceProParamName == nameof(CommandType) && x.ProtocolDetailType == nameof(CommandType.Get));

                            if (commandType != null)
                            {
                                // The command is the child code followed by the configured value,
                                // with "\r" passed as the second argument. If no Get command is
                                // configured, nothing is sent and the item stays in Get.
                                device.Communicator.Write(item.DeviceChildCode + commandType.ProtocalDetailValue, "\r");
                            }
                        }
                        else if (CommandType.Set.ToString() == item.DeviceProParamName)
                        {
                            var commandType = device.DeviceProtocolDetailDTOs.FirstOrDefault(x => x.DeviceProParamName == nameof(CommandType) && x.ProtocolDetailType == nameof(CommandType.Set));

                            if (commandType != null)
                            {
                                device.Communicator.Write(item.DeviceChildCode + commandType.ProtocalDetailValue, "\r");
                            }

                        }
                        #endregion
                        // Buffered data is checked right after sending, in the same pass. If none
                        // has arrived, the item's state is unchanged until a later run.
                        if (device.Communicator.Buffers.Count > 0)
                        {
                            var value = device.Communicator.ToString(Encoding.Default);
                            if (!string.IsNullOrEmpty(value))
                            {
                                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + value);
                                #region 
                                if (item.DeviceProParamName == CommandType.Set.ToString())
                                {
                                    var commandResult = device.DeviceProtocolDetailDTOs.FirstOrDefault(x => x.DeviceProParamName == nameof(CommandResult) && x.ProtocolDetailType == nameof(CommandResult.SetOK));

                                    if (commandResult != null)
                                    {
                                        // Contains matches the text anywhere in the buffered data.
                                        // With child code "A1" and a SetOK value "OK", any data
                                        // containing "A1OK" moves the item to Get.
                                        if (value.Contains(item.DeviceChildCode + commandResult.ProtocalDetailValue))
                                        {
                                            item.DeviceProParamName = CommandType.Get.ToString();
                                        }
                                    }

                                }
                                else if (item.DeviceProParamName == CommandType.Get.ToString())
                                {
                                    // Because this is an else-if, an item that has just moved from
                                    // Set to Get is not tested for GetOK against the same data.
                                    var commandResult = device.DeviceProtocolDetailDTOs.FirstOrDefault(x => x.DeviceProParamName == nameof(CommandResult) && x.ProtocolDetailType == nameof(CommandResult.GetOK));

                                    if (commandResult != null)
                                    {
                                        if (value.Contains(item.DeviceChildCode + commandResult.ProtocalDetailValue))
                                        {
                                            item.DeviceProParamName = CommandType.Set.ToString();
                                        }
                                    }
                                }
                                // A Get reply holding child code plus the GetError value also
                                // moves the item back to Set.
                                if (item.DeviceProParamName == CommandType.Get.ToString())
                                {
                                    // This check is a separate if, so it also runs for an item
                                    // that moved to Get moments earlier. A GetError match in that
                                    // same data sends the item straight back to Set.
                                    var commandResult = device.DeviceProtocolDetailDTOs.FirstOrDefault(x => x.DeviceProParamName == nameof(CommandResult) && x.ProtocolDetailType == nameof(CommandResult.GetError));

                                    if (commandResult != null)
                                    {
                                        if (value.Contains(item.DeviceChildCode + commandResult.ProtocalDetailValue))
                                        {
                                            item.DeviceProParamName = CommandType.Set.ToString();
                                        }
                                    }
                                }
                                #endregion
                            }
                        }




                    }

                }
            }
            catch (Exception ex)
            {
                // An exception leaves the foreach, so the remaining items get no command in this
                // run.
                WriteError("CommonConveyorLineJob", "test", ex);
            }
            // This call sits after the try and catch, so it runs every time, including after an
            // exception or when device is null.
            WriteDebug("CommonConveyorLineJob", "test");
            return Task.CompletedTask;
        }
    }
}
