/*
 * Shows a customer's notification history as a stack of clickable cards, newest first, with a
 * header that counts the unread ones. Each Render call rebuilds every card from whatever the
 * injected loader returns at that moment. Clicking a card opens a NotificationWindow for that
 * item. When that window reports the item's id, the inbox awaits the injected markRead delegate
 * and then calls Render again, so the card styling and the unread count refresh. The item reaches
 * the click handler through the button's Tag, and the window keeps no other state beyond the two
 * delegates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObtaLia.Shared;

namespace ObtaLia.Client;

public partial class NotificationInboxWindow : Window
{
    /// <summary>
    /// Called on every Render, so it must return the current list, including any ReadUtc values set
    /// through _markRead, or a re-render will show stale read state.
    /// </summary>
    private readonly Func<IReadOnlyList<CustomerNotificationHistoryItem>> _loadItems;
    private readonly Func<string, Task> _markRead;

    public NotificationInboxWindow(
        Func<IReadOnlyList<CustomerNotificationHistoryItem>> loadItems,
        Func<string, Task> markRead)
    {
        _loadItems = loadItems;
        _markRead = markRead;
        // InitializeComponent has to run before Render, because Render writes to NotificationList
        // and HeaderText, which exist only after it.
        InitializeComponent();
        Render();
    }

    private void Render()
    {
        // Clearing first makes Render repeatable: each call replaces the old cards instead of
        // appending duplicates.
        NotificationList.Children.Clear();

        var items = _loadItems()
            .OrderByDescending(x => x.CreatedUtc)
            .ToList();

        // An item counts as unread when ReadUtc has no value. For example, five items where two
        // lack ReadUtc give a header count of 2.
        var unread = items.Count(x => !x.ReadUtc.HasValue);

        HeaderText.Text = unread > 0 ? $"BİLDİRİMLER • {unread} YENİ" : "BİLDİRİMLER";

        // With an empty list, unread is 0, so the header has no count, and a centred placeholder
        // replaces the cards.
        if (items.Count == 0)
        {
            NotificationList.Children.Add(new TextBlock
            {
                Text = "Henüz bildirim bulunmuyor.",
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 40, 0, 0),
                TextAlignment = TextAlignment.Center
            });
            return;
        }

        foreach (var item in items)
        {
            // Tag carries the item so Item_Click can recover it without a lookup. Unread cards get
            // a different background and a 2-pixel border; read cards get a 1-pixel border.
            var button = new Button
            {
                Tag = item,
                Margin = new Thickness(0, 0, 0, 9),
                Padding = new Thickness(12),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(item.ReadUtc.HasValue
                    ? Color.FromRgb(19, 34, 46)
                    : Color.FromRgb(42, 54, 25)),
                BorderBrush = SeverityBrush(item.Severity),
                BorderThickness = item.ReadUtc.HasValue ? new Thickness(1) : new Thickness(2),
                Cursor = Cursors.Hand
            };

            // The first column takes the remaining width and the second sizes to the badge, so
            // long titles and messages are cut with an ellipsis instead of pushing the badge out.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var texts = new StackPanel();
            texts.Children.Add(new TextBlock
            {
                Text = item.Title,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            texts.Children.Add(new TextBlock
            {
                Text = item.Message,
                Foreground = new SolidColorBrush(Color.FromRgb(174, 192, 205)),
                FontSize = 10.5,
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            texts.Children.Add(new TextBlock
            {
                Text = item.CreatedUtc.LocalDateTime.ToString("dd.MM.yyyy HH:mm"),
                Foreground = new SolidColorBrush(Color.FromRgb(120, 143, 160)),
                FontSize = 9,
                Margin = new Thickness(0, 5, 0, 0)
            });

            row.Children.Add(texts);

            var badge = new TextBlock
            {
                Text = item.ReadUtc.HasValue ? "OKUNDU" : "YENİ",
                Foreground = item.ReadUtc.HasValue ? Brushes.LightGray : Brushes.Gold,
                FontWeight = FontWeights.Bold,
                FontSize = 9,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };

            Grid.SetColumn(badge, 1);
            row.Children.Add(badge);

            button.Content = row;
            // Each Render creates new buttons with their own handler, and the old buttons are
            // dropped by the Clear above.
            button.Click += Item_Click;
            NotificationList.Children.Add(button);
        }
    }

    private async void Item_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything but a button whose Tag holds a history item are ignored.
        if (sender is not Button button || button.Tag is not CustomerNotificationHistoryItem item)
        {
            return;
        }

        // The detail window supplies the id. The inbox marks it read and only then re-renders, so
        // the reload sees the new state. Show is non-modal, so several detail windows can be open
        // at once.
        var detail = new NotificationWindow(item, async id =>
        {
            await _markRead(id);
            Render();
        });

        detail.Show();
        detail.Activate();
    }

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, and any unlisted value gets a muted
    /// blue-grey. severity must not be null, or ToLowerInvariant throws.
    /// </summary>
    private static Brush SeverityBrush(string severity)
    {
        return severity.ToLowerInvariant() switch
        {
            "critical" => Brushes.Red,
            "warning" => Brushes.Orange,
            "success" => Brushes.LimeGreen,
            _ => new SolidColorBrush(Color.FromRgb(82, 106, 125))
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
