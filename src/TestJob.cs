/*
 * Exercises one stacker crane's communication per trigger, and Quartz never runs two executions of
 * this job detail at once. It sends a default command, with zero numbers and a null barcode, then
 * reads CurrentTaskNum, writes 121 to it and runs the completion check. Finally it reads a fixed
 * block address and CurrentTaskNum's configured address. Values read are discarded, and exceptions
 * only print their message.
 */
using Quartz;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.DTO;
using DORDEBEXWCS_QuartzJob.StackerCrane;
using GalviTix.StackerCraneJob;

namespace GalviTix
{
    [DisallowConcurrentExecution]
    public class TestJob : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            try
            {   CommonStackerCrane JobParams = (CommonStackerCrane)context.JobDetail.JobDataMap.Get("JobParams");
                
                StackerCraneTaskCommand stackerCraneTaskCommand = new StackerCraneTaskCommand();
                JobParams.SendCommand(stackerCraneTaskCommand);
                var v = JobParams.GetValue<StackerCraneDBName,int>(StackerCraneDBName.CurrentTaskNum);
                JobParams.SetValue<StackerCraneDBName, int>(StackerCraneDBName.CurrentTaskNum, 121);
                JobParams.CheckStackerCraneTaskCompleted();
                string blockRead= "DB1.0";
                // The lookup matches by the enum member's name, so DeviceProParamName must be
                // exactly "CurrentTaskNum".
                DeviceProDTO deviceProDTO = JobParams.DeviceProDTOs.FirstOrDefault(x => x.DeviceProParamName == nameof(StackerCraneDBName.CurrentTaskNum));
                if (deviceProDTO!=null)
                {
                    var vq = JobParams.Communicator.Read<short>(blockRead);
                    var v1 = JobParams.Communicator.Read<short>(deviceProDTO.DeviceProAddress);
                }
                Console.WriteLine(DateTime.Now);
                Console.WriteLine();
            }
            catch (Exception ex)
            {
                Console.WriteLine("TestJob:" + ex.Message);
            }
            return Task.CompletedTask;
        }
    }
}
