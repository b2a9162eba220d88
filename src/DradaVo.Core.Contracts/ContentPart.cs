/*
 * Content part base, with nested text and image (data URI plus detail) variants.
 */
namespace DradaVo.Core.Contracts;

public abstract record ContentPart
{
    public sealed record Text(string Value) : ContentPart;

    public sealed record ImageUrl(string DataUri, string Detail) : ContentPart;
}
