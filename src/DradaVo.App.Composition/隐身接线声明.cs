using DradaVo.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.App.Composition;

/// <summary>
/// 隐身轨道的装配声明。
///
/// 可用则真实现、否则兜底：所有接缝共用这一种声明，不把"可用就真、不可用就兜底"写进每个功能里。
///
/// 一份声明带六项：
/// - 接缝类型：暴露给功能组的那条接缝。
/// - 实现类型：功能背后的真实现类型。
/// - 兜底类型：底层能力拿不到时就代班的兜底。
/// - 造：拿到底层能力后把真实现造出来。
/// - 是真实现：事后判定这次到手的真不真——真实现判真、兜底判假。
/// - 派生项：从这条接缝处境里能拿到的底层能力，从左到右优先级。
/// </summary>
public sealed record 隐身接线声明(
    Type 接缝类型,
    Type 实现类型,
    Type 兜底类型,
    Func<IServiceProvider, object> 造,
    Func<object, bool> 是真实现,
    IReadOnlyList<接缝派生项> 派生项);
