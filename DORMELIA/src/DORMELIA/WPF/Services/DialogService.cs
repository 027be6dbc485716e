/*
 * Shows the WPF open and save file dialogs and MessageBox for the IDialogService contract. The
 * picker methods return whether the user chose a file and hand back the path through an out
 * parameter. The message box methods pass the caller's text, caption and icon along with a fixed
 * set of buttons.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace DORMELIA.WPF.Services
{
    public class DialogService : IDialogService
    {
        #region IDialogService Members

        public bool OpenFileUsingDialog(string defaultPath, string defaultExt, 
            string filter, out string selectedPath)
        {
            bool selected = false;
            // The out path is set before the dialog opens, so a cancelled pick leaves it empty
            // rather than unassigned.
            selectedPath = string.Empty;
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.DefaultExt = defaultExt;
            dialog.InitialDirectory = defaultPath;
            dialog.Filter = filter;
            bool? dialogResult = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, and only true counts as a choice, so both false
            // and null make the method return false.
            if (dialogResult == true)
            {
                selected = true;
                selectedPath = dialog.FileName;

            }
            return selected;
        }

        public System.IO.Stream OpenFile(string path)
        {
            throw new System.NotSupportedException();
        }

        public bool SaveFileUsingDialog(string defaultPath, string defaultExt, 
            string filter, out string selectedPath)
        {
            bool selected = false;
            // As with opening, the path stays empty unless the user confirms the dialog.
            selectedPath = string.Empty;
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.DefaultExt = defaultExt;
            dialog.InitialDirectory = defaultPath;
            dialog.Filter = filter;
            bool? dialogResult = dialog.ShowDialog();
            if (dialogResult == true)
            {
                selected = true;
                selectedPath = dialog.FileName;

            }
            return selected;
        }

        public void SaveFile(string path)
        {
            throw new System.NotSupportedException();
        }

        public MessageBoxResult ConfirmOperationDialog(string message, 
            string caption, MessageBoxImage image)
        {
            // The result is MessageBoxResult.Yes or No, so callers only need to compare against
            // those two values.
            return MessageBox.Show(
                            message,
                            caption,
                            MessageBoxButton.YesNo,
                            image);
        }


        public MessageBoxResult ConfirmOperationCancelDialog(string message,
            string caption, MessageBoxImage image)
        {
            // Adds a Cancel button, so callers must also handle MessageBoxResult.Cancel as well as
            // Yes and No.
            return MessageBox.Show(
                            message,
                            caption,
                            MessageBoxButton.YesNoCancel,
                            image);
        }


        public void DisplayAlert(string message,
            string caption, MessageBoxImage image)
        {
            // The returned result is ignored because OK is the only button.
            MessageBox.Show(
                            message,
                            caption,
                            MessageBoxButton.OK,
                            image);
        }

        #endregion
    }
}
