using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Storage;
using Priravik.SDK.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace Priravik.SDK.Extensions;

/// <summary>
/// Extension methods for adding Priravik SDK services to the dependency injection container
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds Priravik SDK services to the specified <see cref="IServiceCollection"/>.
    /// </summary>
    /// <param name="services">The service collection to add the services to.</param>
    /// <param name="configureOptions">An action to configure the <see cref="SdkConfig"/> options.</param>
    /// <returns>The <see cref="IServiceCollection"/> so that additional calls can be chained.</returns>
    public static IServiceCollection AddCy4Sdk(
        this IServiceCollection services,
        Action<SdkConfig> configureOptions)
    {
        var config = new SdkConfig();
        // The action runs once, here at registration time, so later changes to outside state it
        // reads have no effect on the registered config.
        configureOptions(config);

        services.AddSingleton(config);
        services.AddSingleton<IHashGenerator, DefaultHashGenerator>();
        // Storage lives only in process memory and is shared by all consumers.
        services.AddSingleton<IStorageProvider, MemoryStorage>();
        // Registers Cy4SDK as a typed client, so each resolution gets an HttpClient from the
        // shared factory while the config, hash generator and storage it receives are the
        // singletons above.
        services.AddHttpClient<ICy4SDK, Cy4SDK>(CreateSdk);

        return services;
    }

    /// <summary>
    /// Adds Priravik SDK services to the specified <see cref="IServiceCollection"/>.
    /// </summary>
    /// <param name="services">The service collection to add the services to.</param>
    /// <param name="config">The SDK configuration.</param>
    /// <returns>The <see cref="IServiceCollection"/> so that additional calls can be chained.</returns>
    public static IServiceCollection AddCy4Sdk(this IServiceCollection services, SdkConfig config)
    {
        // The caller's instance is registered as is, so mutating it after this call changes what
        // every consumer sees.
        services.AddSingleton(config);
        services.AddSingleton<IHashGenerator, DefaultHashGenerator>();
        services.AddSingleton<IStorageProvider, MemoryStorage>();
        services.AddHttpClient<ICy4SDK, Cy4SDK>(CreateSdk);

        return services;
    }

    /// <summary>
    /// Adds Priravik SDK services with file-based storage to the specified <see cref="IServiceCollection"/>.
    /// </summary>
    /// <param name="services">The service collection to add the services to.</param>
    /// <param name="configureOptions">An action to configure the <see cref="SdkConfig"/> options.</param>
    /// <param name="configPath">Optional path for the storage file.</param>
    /// <returns>The <see cref="IServiceCollection"/> so that additional calls can be chained.</returns>
    public static IServiceCollection AddCy4SdkWithFileStorage(
        this IServiceCollection services,
        Action<SdkConfig> configureOptions,
        string? configPath = null)
    {
        var config = new SdkConfig();
        configureOptions(config);

        services.AddSingleton(config);
        services.AddSingleton<IHashGenerator, DefaultHashGenerator>();
        // The factory runs on first resolution and captures configPath; a null path is passed
        // through to FileStorage unchanged, and the instance is then reused for the container's
        // lifetime.
        services.AddSingleton<IStorageProvider>(sp => new FileStorage(configPath));
        services.AddHttpClient<ICy4SDK, Cy4SDK>(CreateSdk);

        return services;
    }

    /// <summary>
    /// Cy4SDK's constructors are internal, so the typed client is built through the builder from the
    /// registered config, hash generator and storage provider; the session store stays in memory.
    /// </summary>
    private static Cy4SDK CreateSdk(HttpClient httpClient, IServiceProvider services) => Cy4SDK.CreateBuilder()
        .WithSdkConfig(services.GetRequiredService<SdkConfig>())
        .WithHashGenerator(services.GetRequiredService<IHashGenerator>())
        .WithStorage(services.GetRequiredService<IStorageProvider>(), new MemoryStorage())
        .WithHttpClient(httpClient)
        .Build();
}
