using System.Collections.ObjectModel;
using System.Windows;
using CalnoTor.Core.Debug;

namespace CalnoTor.App.Admin;

/// <summary>Lista as entradas do <see cref="DebugLogService"/>, as já guardadas e as novas conforme chegam.</summary>
public partial class DebugConsoleWindow : Window
{
    private const int MaxLines = 2000;

    private readonly ObservableCollection<string> _lines;

    public DebugConsoleWindow()
    {
        InitializeComponent();
        _lines = new ObservableCollection<string>(DebugLogService.Instance.GetSnapshot().Select(entry => entry.ToString()));
        EntriesList.ItemsSource = _lines;
        DebugLogService.Instance.EntryAdded += OnEntryAdded;
        Closed += (_, _) => DebugLogService.Instance.EntryAdded -= OnEntryAdded;
        Loaded += (_, _) => ScrollToEnd();
    }

    // O log chega de qualquer thread.
    private void OnEntryAdded(LogEntry entry) => Dispatcher.InvokeAsync(() =>
    {
        _lines.Add(entry.ToString());
        if (_lines.Count > MaxLines)
        {
            _lines.RemoveAt(0);
        }
        ScrollToEnd();
    });

    private void ScrollToEnd()
    {
        if (_lines.Count > 0)
        {
            EntriesList.ScrollIntoView(_lines[^1]);
        }
    }

    private void OnCopyClick(object sender, RoutedEventArgs e) => Clipboard.SetText(string.Join(Environment.NewLine, _lines));
}
