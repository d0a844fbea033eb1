/*
 * Holds one process-wide service provider set by Configure, and GetScope opens new DI scopes from
 * it; GetScope returns null when neither an argument nor a configured provider exists.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace local_api.Service;

public class ServiceActivator
{
    internal static IServiceProvider _serviceProvider;

    public static void Configure(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public static IServiceScope GetScope(IServiceProvider? serviceProvider = null)
    {
        var sp = serviceProvider ?? _serviceProvider;
        if (sp is null) return null;
        return sp.GetRequiredService<IServiceScopeFactory>().CreateScope();
    }
}
