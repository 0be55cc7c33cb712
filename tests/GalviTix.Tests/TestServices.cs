using DORDEBEXWCS_Core.DB;
using GalviTix;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GalviTix.Tests
{
    /// <summary>
    /// The program's services on a SQLite file of this test's own.
    /// </summary>
    public sealed class TestServices : IDisposable
    {
        private readonly ServiceProvider _provider;
        private readonly IServiceScope _scope;

        public TestServices()
        {
            DatabasePath = Path.Combine(Path.GetTempPath(), $"wcs-test-{Guid.NewGuid():N}.db");
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:WCS"] = $"Data Source={DatabasePath};Pooling=False" })
                .Build();
            var services = new ServiceCollection();
            Program.ConfigureServices(services, configuration);
            _provider = services.BuildServiceProvider();
            _scope = _provider.CreateScope();
            Get<WCSDbContext>().Database.EnsureCreated();
        }

        public string DatabasePath { get; }

        public T Get<T>() => _scope.ServiceProvider.GetRequiredService<T>();

        /// <summary>
        /// A job as the program creates it: from the services of a new scope.
        /// </summary>
        public T Job<T>() => ActivatorUtilities.CreateInstance<T>(_provider.CreateScope().ServiceProvider);

        public void Dispose()
        {
            _scope.Dispose();
            _provider.Dispose();
            File.Delete(DatabasePath);
        }
    }
}
