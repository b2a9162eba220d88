// Stand-in for the open-file dialog (WPF windows cannot open here): returns the file its caller
// named, or nothing, as a cancelled dialog does, when none is named.
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class StubFilePicker : IFilePicker
{
    public string? NextPath { get; set; }

    public Task<PickedFile?> PickResumeAsync()
        => Task.FromResult(NextPath is { } path
            ? new PickedFile(Path.GetFileName(path), Path.GetExtension(path), File.ReadAllBytes(path))
            : null);
}
