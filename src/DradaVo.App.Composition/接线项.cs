namespace DradaVo.App.Composition;

/// <summary>
/// 一个接好的缝：编号、名字，以及把它装进容器的动作。
/// </summary>
public sealed record 接线项(
    string 编号,
    string 名字,
    Action<Microsoft.Extensions.DependencyInjection.IServiceCollection> 装);
