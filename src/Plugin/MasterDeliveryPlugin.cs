/*
 * Builds the plugin's objects when iikoFront creates it and hands them to a single worker. The log
 * and config files live beside the plugin assembly. The client, order stack, operations and
 * credentials are created once and shared between the stack service and the worker. Disposing the
 * plugin disposes the worker.
 */
using Client.MasterDelivery;
using Client.MasterDelivery.Models;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Services;
using Plugin.App.Workers;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Extensions;
using Serilog;

namespace Plugin.App
{
    /// <summary>
    /// Плагин, который создает iikoFront: собирает зависимости и запускает обработчик заказов MasterDelivery
    /// </summary>
    public class MasterDeliveryPlugin : IFrontPlugin
    {
        private readonly MasterDeliveryOrderWorker _worker;

        public MasterDeliveryPlugin()
        {
            var folder = Path.GetDirectoryName(typeof(MasterDeliveryPlugin).Assembly.Location);
            // shared: true lets other processes write to the same log file.
            var logger = new LoggerConfiguration().WriteTo.File(Path.Combine(folder, "MasterDelivery.log"), shared: true).CreateLogger();
            var configurationService = new BaseConfigurationService<MasterDeliveryConfig>(Path.Combine(folder, "MasterDelivery.json"));
            // Credentials are fetched once and reused for every change that is submitted.
            var operations = PluginContext.Operations;
            var credentials = operations.GetCredentials();
            var cache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));

            _worker = new MasterDeliveryOrderWorker(logger, new MasterDeliveryClient(configurationService.Get()), cache,
                new MDOrderStackService(logger, operations, credentials, PluginContext.Notifications),
                operations, credentials, configurationService);
        }

        public void Dispose()
        {
            _worker.Dispose();
        }
    }
}
