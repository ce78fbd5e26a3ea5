/*
 * Shows the launcher's log live in a window. The constructor loads the full text from the shared
 * GameLogService, then subscribes to MessageReceived so each new message is appended with a time
 * stamp. The subscription is removed when the window closes. Clearing empties both the service and
 * the view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AlvaLia.App.Services;

namespace AlvaLia.App;

/// <summary>
/// Окно консоли логов для просмотра системных событий лаунчера в реальном времени.
/// </summary>
public partial class LogWindow : Window
{
    private readonly GameLogService _logs;

    public LogWindow(GameLogService logs)
    {
        InitializeComponent();
        _logs = logs;
        
        RefreshText();
        
        _logs.MessageReceived += OnMessageReceived;
        // Unsubscribing on close stops the service from keeping the closed window alive and
        // calling into it.
        this.Closed += (_, _) => _logs.MessageReceived -= OnMessageReceived;
    }

    private void RefreshText()
    {
        LogTextBox.Text = _logs.GetFullLogText();
        LineCountLabel.Text = $"Строк: {_logs.GetLogs().Count}";

        // IsChecked is a nullable bool, so comparing with true treats an unset box as off.
        if (AutoScrollBox.IsChecked == true)
        {
            LogTextBox.ScrollToEnd();
        }
    }

    private void OnMessageReceived(string msg, bool isError)
    {
        // Invoke runs the update on the UI thread, because the event may be raised from another
        // thread.
        Dispatcher.Invoke(() =>
        {
            string time = DateTime.Now.ToString("HH:mm:ss");
            string prefix = isError ? "[ERROR] " : "";
            LogTextBox.AppendText($"[{time}] {prefix}{msg}\n");
            LineCountLabel.Text = $"Строк: {_logs.GetLogs().Count}";

            if (AutoScrollBox.IsChecked == true)
            {
                LogTextBox.ScrollToEnd();
            }
        });
    }

    private void CopyLogs_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(LogTextBox.Text);
        MessageBox.Show(this, "Логи скопированы в буфер обмена.", "Консоль логов", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ClearLogs_Click(object sender, RoutedEventArgs e)
    {
        _logs.Clear();
        LogTextBox.Clear();
        LineCountLabel.Text = "Строк: 0";
    }
}
