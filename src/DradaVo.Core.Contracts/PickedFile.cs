/*
 * Carries a chosen file's name, extension and contents as a read-only byte buffer.
 */
namespace DradaVo.Core.Contracts;

public sealed record PickedFile(string FileName, string Extension, System.ReadOnlyMemory<byte> Bytes);
