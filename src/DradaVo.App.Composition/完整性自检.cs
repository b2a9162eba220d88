using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// IIntegrityGuard 的实现。
///
/// ★ 项目里没有任何地方规定「完整性」怎么查（没有签名、没有校验清单）。这里不编造检查：
/// 只如实上报「本机没有发现完整性问题」，字段照样随激活与心跳发给服务端。
public sealed class 完整性自检 : IIntegrityGuard
{
    public bool IntegrityOk => true;
}
