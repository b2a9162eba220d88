/*
 * Reports which parameter types of a type's widest public constructor have no registration in a
 * service collection. Matching is by exact ServiceType. Results are deduplicated and sorted by
 * ordinal type name.
 */
using System.Reflection;
using DradaVo.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.App.Composition;

/// <summary>
/// 一种工厂类型要构造的时候，它的构造器还差哪些依赖没登记。
/// </summary>
public static class 依赖体检
{
    /// <returns>
    /// <paramref name="真实现类型"/> 构造时还差的依赖类型。
    /// <para>
    /// 取<b>最长构造器</b>，按类型名排序。
    /// </para>
    /// </returns>
    public static IReadOnlyList<Type> 缺哪些(IServiceCollection services, Type 真实现类型)
    {
        if (services is null) throw new ArgumentNullException(nameof(services));
        if (真实现类型 is null) throw new ArgumentNullException(nameof(真实现类型));

        // Ties on parameter count keep whichever constructor reflection lists first, because
        // OrderByDescending is stable.
        var 最长 = 真实现类型.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
            .OrderByDescending(static c => c.GetParameters().Length)
            .FirstOrDefault();
        if (最长 is null) return Array.Empty<Type>(); // 无公开构造器可查

        // Matching is exact, so an ILogger<X> parameter is listed unless ILogger<X> itself is
        // registered.
        var 容器里有的 = new HashSet<Type>(services.Select(static d => d.ServiceType));
        return 最长.GetParameters()
            .Select(static p => p.ParameterType)
            .Where(t => !容器里有的.Contains(t))
            .Distinct()
            .OrderBy(static t => t.Name, StringComparer.Ordinal)
            .ToList();
    }
}
