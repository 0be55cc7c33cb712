using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.StackerCrane;
using GalviTix.StackerCraneJob;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl.Matchers;
using Xunit;

namespace GalviTix.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task Host_FromTheShippedSettingsSchedulesEveryJobAndRunsOneWithItsDevice()
        {
            using var services = new TestServices();
            var shipped = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
            // Only devices at exactly that address are rewritten; a key such as
            // "Devices:0:Address" wins because the in-memory source is added after the file.
            var plcAddresses = shipped.GetSection("Devices").GetChildren()
                .Where(x => x["Address"] == "127.0.0.1:6000")
                .ToDictionary(x => $"Devices:{x.Key}:Address", x => $"127.0.0.1:{Plant.PlcPort}");
            // With pooling off, no pooled connection keeps the file open when TestServices deletes
            // it.
            plcAddresses["ConnectionStrings:WCS"] = $"Data Source={services.DatabasePath};Pooling=False";
            var configuration = new ConfigurationBuilder().AddConfiguration(shipped).AddInMemoryCollection(plcAddresses).Build();
            // The snapshot is taken before CreateHost, which adds the configured devices.
            var before = Storage.Devices.ToList();

            using var host = Program.CreateHost(configuration);
            var created = Storage.Devices.Except(before).ToList();
            try
            {
                var scheduler = await host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
                var jobs = await Task.WhenAll((await scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup())).Select(x => scheduler.GetJobDetail(x)));
                var jobClasses = typeof(Program).Assembly.GetTypes().Where(x => typeof(IJob).IsAssignableFrom(x)).ToHashSet();
                // The comparison is sorted rather than done as sets, so a duplicated or missing
                // DeviceCode fails.
                Assert.Equal(shipped.GetSection("Devices").GetChildren().Select(x => x["DeviceCode"]).Order(), created.Select(x => x.DeviceCode).Order());
                // Every IJob type in the program's assembly is scheduled, and no other job type
                // is.
                Assert.True(jobClasses.SetEquals(jobs.Select(x => x.JobType)));
                Assert.All(jobs, x => Assert.Contains(x.JobDataMap["JobParams"], created));

                var probe = (CommonStackerCrane)created.Single(x => x.DeviceCode == "SC02");
                await host.StartAsync();
                // Polls at most 100 times at 100 ms, about 10 seconds, until the value reads 121.
                for (int i = 0; i < 100 && probe.GetValue<StackerCraneDBName, int>(StackerCraneDBName.CurrentTaskNum) != 121; i++)
                {
                    await Task.Delay(100);
                }
                await host.StopAsync();
                // This repeats the check so that a timed-out wait fails the test.
                Assert.Equal(121, probe.GetValue<StackerCraneDBName, int>(StackerCraneDBName.CurrentTaskNum));
            }
            finally
            {
                // Only the host's devices are removed; Plant's AGVs stay for the other tests.
                Storage.Devices.RemoveAll(created.Contains);
            }
        }
    }
}
