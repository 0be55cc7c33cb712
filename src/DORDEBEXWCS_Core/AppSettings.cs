using Microsoft.Extensions.Configuration;

namespace DORDEBEXWCS_Core
{
    /// <summary>
    /// appsettings.json in the program's base directory, loaded on first use.
    /// </summary>
    public static class AppSettings
    {
        private static IConfiguration _configuration;

        public static IConfiguration Configuration
        {
            get => _configuration ??= new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .Build();
            set => _configuration = value;
        }
    }
}
