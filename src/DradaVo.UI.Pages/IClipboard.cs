namespace DradaVo.UI.Pages;

public interface IClipboard
{
    void SetText(string text);
}
