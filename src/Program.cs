/*
 * Builds and runs the WCS host. It registers the SQLite WCSDbContext, the repositories, the task
 * services and an AutoMapper map. For each child of the Devices setting it creates a device, adds
 * it to Storage.Devices and schedules a repeating Quartz job keyed by the device code. The
 * database schema is ensured before the host is returned, so jobs start against an existing
 * schema.
 */
using AutoMapper;
using DORDEBEXWCS_Communicator;
using DORDEBEXWCS_Core;
using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_Core.DB;
using DORDEBEXWCS_ISystemRepository;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.DTO;
using DORDEBEXWCS_QuartzJob.Service;
using DORDEBEXWCS_QuartzJob.StackerCrane;
using DORDEBEXWCS_SystemRepository;
using DORDEBEXWCS_TaskInfoRepository;
using DORDEBEXWCS_TaskInfoService;
using GalviTix.ConveyorLineJob;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Quartz.Spi;

namespace GalviTix
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Run blocks until the host shuts down.
            CreateHost(AppSettings.Configuration).Run();
        }

        /// <summary>
        /// The host: services, the devices of the Devices setting in Storage.Devices, and a job
        /// for each device with the device as its JobParams.
        /// </summary>
        public static IHost CreateHost(IConfiguration configuration)
        {
            var builder = Host.CreateApplicationBuilder();
            builder.Configuration.AddConfiguration(configuration);
            ConfigureServices(builder.Services, configuration);
            builder.Services.AddQuartz(q =>
            {
                // Jobs are built by ScopedJobFactory, so their constructors can take scoped
                // services.
                q.UseJobFactory<ScopedJobFactory>();
                foreach (var section in configuration.GetSection("Devices").GetChildren())
                {
                    var device = CreateDevice(section);
                    Storage.Devices.Add(device);
                    var jobKey = new JobKey(device.DeviceCode);
                    // JobName is resolved as a type name under the GalviTix namespace, so JobName
                    // X names GalviTix.X; an unknown name throws at startup.
                    q.AddJob(Type.GetType($"{nameof(GalviTix)}.{section["JobName"]}", true), jobKey, j => j.SetJobData(new JobDataMap { { "JobParams", device } }));
                    q.AddTrigger(t => t.ForJob(jobKey).StartNow()
                        .WithSimpleSchedule(s => s.WithIntervalInSeconds(configuration.GetValue("JobIntervalSeconds", 2)).RepeatForever()));
                }
            });
            // On shutdown the hosted service waits for running jobs to finish.
            builder.Services.AddQuartzHostedService(o => o.WaitForJobsToComplete = true);
            var host = builder.Build();
            using (var scope = host.Services.CreateScope())
            {
                // EnsureCreated makes the schema only when the database does not exist and leaves
                // an existing database as it is; disposing the scope disposes the context.
                scope.ServiceProvider.GetRequiredService<WCSDbContext>().Database.EnsureCreated();
            }
            return host;
        }

        public static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // Without a WCS connection string, a wcs.db SQLite file is used.
            services.AddDbContext<WCSDbContext>(o => o.UseSqlite(configuration.GetConnectionString("WCS") ?? "Data Source=wcs.db"));
            // Any IRepository<T> without its own registration resolves to RepositoryBase<T>.
            services.AddScoped(typeof(IRepository<>), typeof(RepositoryBase<>));
            services.AddScoped<ITaskRepository, TaskRepository>();
            services.AddScoped<ITaskCZRepository, TaskCZRepository>();
            services.AddScoped<ITaskCZDetailsRepository, TaskCZDetailsRepository>();
            services.AddScoped<IDt_StationinfoRepository, Dt_StationinfoRepository>();
            services.AddScoped<IRouterService, RouterService>();
            services.AddScoped<ITaskService, TaskService>();
            services.AddScoped<ITaskExecuteDetailService, TaskExecuteDetailService>();
            // A conveyor command takes PalletCode as Barcode and NextAddress, not the final
            // target, as TargetAddress; other members map by name.
            services.AddAutoMapper(cfg => cfg.CreateMap<Dt_Task, ConveyorLineTaskCommand>()
                .ForMember(d => d.Barcode, o => o.MapFrom(s => s.PalletCode))
                .ForMember(d => d.TargetAddress, o => o.MapFrom(s => s.NextAddress)));
        }

        /// <summary>
        /// A device of the Devices setting: a PLC device on the PLC at Address (host:port), or
        /// the serial device on the port at Address.
        /// </summary>
        public static IDevice CreateDevice(IConfigurationSection section)
        {
            var code = section["DeviceCode"];
            var name = section["DeviceName"];
            // Missing Points gives an empty list.
            var points = section.GetSection("Points").Get<List<DeviceProDTO>>() ?? new List<DeviceProDTO>();
            // Serial devices are checked first, as their Address is a port name and is not split
            // at a colon.
            if (section["DeviceType"] == nameof(SerialPortDevice))
            {
                return new SerialPortDevice(code, name, new SerialPortCommunicator(section["Address"]), points,
                    section.GetSection("ProtocolDetails").Get<List<DeviceProtocolDetailDTO>>());
            }
            var address = section["Address"].Split(':');
            var communicator = new PlcCommunicator(code, address[0], int.Parse(address[1]));
            // Any other DeviceType throws, which stops startup.
            return section["DeviceType"] switch
            {
                nameof(AGV) => new AGV(code, name, communicator, points),
                nameof(CommonRoast) => new CommonRoast(code, name, communicator, points),
                nameof(CommonRoastZ) => new CommonRoastZ(code, name, communicator, points),
                nameof(CommonConveyorLine) => new CommonConveyorLine(code, name, communicator, points),
                nameof(CommonStackerCrane) => new CommonStackerCrane(code, name, communicator, points),
                _ => throw new Exception($"未知的设备类型【{section["DeviceType"]}】")
            };
        }
    }

    /// <summary>
    /// Creates each job in a service scope of its own. The scope is left to the garbage collector
    /// rather than disposed, as a crane's completion handler keeps the services of the job that
    /// attached it.
    /// </summary>
    public class ScopedJobFactory : IJobFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public ScopedJobFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            // ActivatorUtilities fills the job's constructor from the new scope, so scoped
            // services such as ITaskService are separate for each job run.
            return (IJob)ActivatorUtilities.CreateInstance(_serviceProvider.CreateScope().ServiceProvider, bundle.JobDetail.JobType);
        }

        /// <summary>
        /// Only the job itself is disposed, and only if it implements IDisposable.
        /// </summary>
        public void ReturnJob(IJob job)
        {
            (job as IDisposable)?.Dispose();
        }
    }
}
