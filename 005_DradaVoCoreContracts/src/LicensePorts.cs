namespace DradaVo.Core.Contracts;

public interface ILicenseQuery
{
    bool IsLicensed { get; }
}

/// <summary>
/// Agent redeem. Deliberately not wired: no implementation is registered (see 契约豁免表).
/// </summary>
public interface IRedeemService
{
}
