// Stand-in for the display (the screen cannot be captured here): each capture returns the image
// it was given, or nothing when it has none, as a failed capture does.
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class StubScreen : IScreenCapture
{
    public byte[]? Image { get; set; }

    public byte[]? CaptureJpeg() => Image;
}
