/*
 * Defines file picker, file access and message box operations as an interface, so callers depend
 * on it and not on the WPF dialog classes. The picker methods return whether a path was chosen and
 * give that path through an out parameter.
 */
using System.IO;
using System.Windows;

namespace DORMELIA.WPF.Services
{
    public interface IDialogService
    {
        bool OpenFileUsingDialog(string defaultPath, string defaultExt, string filter, out string selectedPath);
        Stream OpenFile(string path);

        bool SaveFileUsingDialog(string defaultPath, string defaultExt, string filter, out string selectedPath);
        void SaveFile(string path);

        MessageBoxResult ConfirmOperationDialog(string message,
            string caption, MessageBoxImage image);


        MessageBoxResult ConfirmOperationCancelDialog(string message,
            string caption, MessageBoxImage image);

        void DisplayAlert(string message,
            string caption, MessageBoxImage image);

    }
}
