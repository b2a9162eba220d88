using System.IO;
using System.Threading.Tasks;
using System.Windows;
using DradaVo.Core.Contracts;
using Microsoft.Win32;

namespace DradaVo.Platform.Dialogs
{
    /// <summary>
    /// IFilePicker：选简历的打开文件对话框（PDF / DOCX / DOC / RTF / TXT），在 UI 线程上弹出。
    /// </summary>
    public sealed class ResumeFilePicker : IFilePicker
    {
        public Task<PickedFile?> PickResumeAsync() => Application.Current.Dispatcher.InvokeAsync(Pick).Task;

        private static PickedFile? Pick()
        {
            var dialog = new OpenFileDialog
            {
                Title = "简历 / Resume",
                Filter = "PDF, Word, RTF, TXT|*.pdf;*.docx;*.doc;*.rtf;*.txt",
            };
            if (dialog.ShowDialog() != true) return null;
            return new PickedFile(Path.GetFileName(dialog.FileName), Path.GetExtension(dialog.FileName), File.ReadAllBytes(dialog.FileName));
        }
    }
}
