// Stand-in for the Xbim toolkit's service configuration (Xbim.Common.Configuration), written for this project;
// not the toolkit's code. The reader takes its ILoggerFactory from here.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Xbim.Common.Configuration
{
    /// <summary>Collects the toolkit's services while the service collection is configured.</summary>
    public interface IXbimConfigurationBuilder
    {
        /// <summary>Models are kept in memory; this reader has no other store.</summary>
        IXbimConfigurationBuilder AddMemoryModel();
        IXbimConfigurationBuilder AddLoggerFactory(ILoggerFactory loggerFactory);
    }

    public static class XbimServiceCollectionExtensions
    {
        public static IServiceCollection AddXbimToolkit(this IServiceCollection services, Action<IXbimConfigurationBuilder>? configure = null)
        {
            configure?.Invoke(new XbimConfigurationBuilder(services));
            return services;
        }

        sealed class XbimConfigurationBuilder(IServiceCollection services) : IXbimConfigurationBuilder
        {
            public IXbimConfigurationBuilder AddMemoryModel() => this;

            public IXbimConfigurationBuilder AddLoggerFactory(ILoggerFactory loggerFactory)
            {
                services.TryAddSingleton(loggerFactory);
                return this;
            }
        }
    }

    /// <summary>The service provider the toolkit takes its services (logging) from.</summary>
    public sealed class XbimServices
    {
        public static XbimServices Current { get; } = new();

        IServiceProvider? _provider;

        public void UseExternalServiceProvider(IServiceProvider serviceProvider) => _provider = serviceProvider;

        internal ILoggerFactory? LoggerFactory => _provider?.GetService<ILoggerFactory>();
    }
}
