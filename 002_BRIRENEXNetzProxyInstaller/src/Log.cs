/*
 * ILog keeps Installer independent of the UI. TLog appends each message to a WPF TextBox with an
 * HH:mm:ss timestamp and scrolls to the end.
 */
using System;
using System.Windows.Controls;

namespace BRIRENEX.NetzProxy.Installer
{
    public interface ILog
    {
        void Log(string message);
    }

    public class TLog : ILog
    {
        private TextBox _textbox;

        public TLog(TextBox textbox)
        {
            _textbox = textbox;
        }

        public void Log(string message)
        {
            _textbox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\n");
            _textbox.ScrollToEnd();
        }
    }
}
