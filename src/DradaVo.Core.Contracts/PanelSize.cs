/*
 * Value-type width and height pair compared by value.
 */
namespace DradaVo.Core.Contracts;

public readonly record struct PanelSize(double Width, double Height);
