/*
 * Displays one notification's title, message, local time and read status, with a border colour
 * chosen by severity. Closing it through Close_Click first reports the item's id to the optional
 * markRead callback and then closes the window.
 */
using System.Windows;
using System.Windows.Media;
using ObtaLia.Shared;

namespace ObtaLia.Client;

public partial class NotificationWindow : Window
{
    private readonly CustomerNotificationHistoryItem _item;
    /// <summary>
    /// Null when opened without a callback, in which case closing only closes the window.
    /// </summary>
    private readonly Func<string, Task>? _markRead;

    public NotificationWindow(CustomerNotificationHistoryItem item, Func<string, Task>? markRead = null)
    {
        _item = item;
        _markRead = markRead;
        InitializeComponent();

        TitleText.Text = item.Title;
        MessageText.Text = item.Message;
        DateText.Text = $"MELNELIN COMPUTER • {item.CreatedUtc.LocalDateTime:dd.MM.yyyy HH:mm}";
        StatusText.Text = item.ReadUtc.HasValue ? "OKUNDU" : "YENİ BİLDİRİM";

        // Uses the same severity mapping as the inbox cards, but with an amber fallback.
        OuterBorder.BorderBrush = item.Severity.ToLowerInvariant() switch
        {
            "critical" => Brushes.Red,
            "warning" => Brushes.Orange,
            "success" => Brushes.LimeGreen,
            _ => new SolidColorBrush(Color.FromRgb(243, 179, 61))
        };
    }

    private async void Close_Click(object sender, RoutedEventArgs e)
    {
        // The finally block closes the window even if markRead throws, and the exception still
        // surfaces from this async void handler. markRead is called even for items that are
        // already read.
        try
        {
            if (_markRead is not null)
            {
                await _markRead(_item.Id);
            }
        }
        finally
        {
            Close();
        }
    }
}
