/*
 * Runs a small desktop performance panel that switches between a full telemetry panel and a
 * 64-unit orb on the right edge of the work area, and keeps itself at the bottom of the window
 * z-order without taking focus. The constructor loads the saved UI state and the license state
 * from config, then AttachEngine subscribes to ClientEngine events, and StartWithoutActivation
 * places and shows the window; events from the engine are marshalled onto the UI dispatcher before
 * they touch controls. Visibility changes flow through ApplyVisibilityAsync, which persists a
 * fresh UiRuntimeState through ClientStorage before applying it. While the license state is
 * locked, every path to the full panel is forced back to the orb.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ObtaLia.Shared;

namespace ObtaLia.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Win32 values for the extended window style slot and SetWindowPos flags, used by
    /// ApplyNoActivateStyle and SendToBack.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoActivate = 0x0010;
    /// <summary>
    /// A handle value of 1 passed as the insert-after window makes SetWindowPos place the window at
    /// the bottom of the z-order.
    /// </summary>
    private static readonly IntPtr HwndBottom = new(1);

    /// <summary>
    /// Sizes are in WPF device-independent units; PositionWindow reads these three values, and the
    /// full panel's height is further limited by the work area.
    /// </summary>
    private const double FullWidth = 280;
    private const double FullPreferredHeight = 640;
    private const double OrbSize = 64;

    private readonly ClientStorage _storage;
    private readonly ClientConfig _config;
    /// <summary>
    /// Replaced with a new instance on each visibility change; only FinishVerticalDrag changes a
    /// field (WindowTop) in place. Every change is written back through _storage.SaveUiState.
    /// </summary>
    private UiRuntimeState _uiState;
    /// <summary>
    /// Null until the first telemetry event arrives; HealthWindow receives whatever value is here
    /// when it is opened.
    /// </summary>
    private TelemetryPacket? _lastPacket;
    private bool _serverOnline;
    private ClientEngine? _engine;
    private DiagnosticsWindow? _diagnosticsWindow;
    /// <summary>
    /// Every two seconds, while the window is visible, this pushes it back to the bottom of the
    /// z-order. A header drag stops it, and FinishVerticalDrag starts it again.
    /// </summary>
    private readonly DispatcherTimer _backTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private bool _isVerticalDragActive;
    /// <summary>
    /// Mouse Y in device-independent units and the window's Top, both captured when a drag starts;
    /// each move is computed from these two values.
    /// </summary>
    private double _dragStartScreenY;
    private double _dragStartWindowTop;
    /// <summary>
    /// Placeholder only; the constructor replaces it through ApplyLicenseState before the window is
    /// shown.
    /// </summary>
    private ClientLicenseState _licenseState = new();

    public MainWindow(ClientStorage storage, ClientConfig config)
    {
        _storage = storage;
        _config = config;
        // _uiState is loaded before InitializeComponent and the named controls exist after it;
        // ApplyLicenseState below needs both, because it calls ApplyPanelMode or
        // ForceLicenseLockedOrb.
        _uiState = storage.LoadUiState();
        InitializeComponent();
        ServerText.Text = "SİSTEM PASİF";
        ServerText.Foreground = Brushes.Orange;
        RefreshCustomerText();
        VersionText.Text = $"V{BuildVersion.Current} • Güncelleme kontrol ediliyor";
        RefreshNotificationUi();
        // With a locked config this already forces the orb and saves a hidden state, before any
        // engine is attached.
        ApplyLicenseState(ClientLicenseState.FromConfig(_config));

        // The extended style needs a native window handle, which only exists once
        // SourceInitialized has fired.
        SourceInitialized += (_, _) => ApplyNoActivateStyle();
        _backTimer.Tick += (_, _) =>
        {
            if (IsVisible)
            {
                SendToBack();
            }
        };
    }

    /// <summary>
    /// Engine events can arrive off the UI thread, so each handler queues its work with BeginInvoke
    /// and does not block the engine. Each call adds another set of handlers, so calling it twice
    /// would run each update twice.
    /// </summary>
    public void AttachEngine(ClientEngine engine)
    {
        _engine = engine;

        engine.TelemetryUpdated += packet => Dispatcher.BeginInvoke(() =>
        {
            // Stored before rendering so a HealthWindow opened later receives the newest packet.
            _lastPacket = packet;
            UpdateTelemetry(packet);
        });

        engine.ServerConnectionChanged += online => Dispatcher.BeginInvoke(() =>
        {
            _serverOnline = online;
            ServerText.Text = online ? "SİSTEM AKTİF" : "SİSTEM PASİF";
            ServerText.Foreground = online ? Brushes.LightGreen : Brushes.Orange;
        });

        engine.UpdateStatusChanged += status => Dispatcher.BeginInvoke(() => VersionText.Text = status);
        engine.NotificationsUpdated += () => Dispatcher.BeginInvoke(RefreshNotificationUi);
        engine.LicenseStateChanged += state => Dispatcher.BeginInvoke(() => ApplyLicenseState(state));
        // The event's argument is ignored; the customer line is rebuilt from _config and an open
        // diagnostics window reloads its profile.
        engine.ProfileChanged += _ => Dispatcher.BeginInvoke(() =>
        {
            RefreshCustomerText();
            _diagnosticsWindow?.RefreshProfile();
        });
    }

    public void StartWithoutActivation()
    {
        // EnsureHandle creates the native window, which raises SourceInitialized and applies the
        // no-activate style before the first Show.
        new WindowInteropHelper(this).EnsureHandle();
        ApplyPanelMode(_uiState.Visible);
        if (!IsVisible) Show();
        SendToBack();
        _backTimer.Start();
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the live state or what gets persisted.
    /// </summary>
    public UiRuntimeState GetUiState()
        => new()
        {
            Visible = _uiState.Visible,
            ChangedBy = _uiState.ChangedBy,
            ChangedUtc = _uiState.ChangedUtc,
            LastCommandId = _uiState.LastCommandId,
            WindowTop = _uiState.WindowTop
        };

    /// <summary>
    /// Returns false when showing is refused by the license lock or when applying the state throws;
    /// hiding is allowed while locked. The expiry warning appears only for customer requests, so
    /// server-driven requests do not raise a dialog.
    /// </summary>
    public async Task<bool> ApplyVisibilityAsync(bool visible, string changedBy, string? commandId)
    {
        if (visible && _licenseState.IsLocked)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                ForceLicenseLockedOrb();
                if (string.Equals(changedBy, "customer", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLicenseExpiredWarning();
                }
            });
            return false;
        }

        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // WindowTop is carried over so a dragged position survives a hide/show cycle; the
                // state is saved before it is applied.
                _uiState = new UiRuntimeState
                {
                    Visible = visible,
                    ChangedBy = changedBy,
                    ChangedUtc = DateTimeOffset.UtcNow,
                    LastCommandId = commandId,
                    WindowTop = _uiState.WindowTop
                };
                _storage.SaveUiState(_uiState);
                ApplyPanelMode(visible);
                if (!IsVisible) Show();
                SendToBack();
            });
            return true;
        }
        catch (Exception ex)
        {
            _storage.Log("Görünürlük hatası: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The bool result is discarded; a failure has already been logged by ApplyVisibilityAsync.
    /// </summary>
    private async void HideButton_Click(object sender, RoutedEventArgs e)
        => await ApplyVisibilityAsync(false, "customer", null);

    private async void ShowButton_Click(object sender, RoutedEventArgs e)
    {
        // The lock is checked here as well so the customer sees the warning first and the orb is
        // redrawn as locked, without going through ApplyVisibilityAsync.
        if (_licenseState.IsLocked)
        {
            ShowLicenseExpiredWarning();
            ForceLicenseLockedOrb();
            return;
        }

        await ApplyVisibilityAsync(true, "customer", null);
    }

    private void GoogleButton_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the address to the operating system, which opens it in the default
        // browser; if that fails, the error is logged and the address is shown in a warning
        // dialog.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://google.panel-service.example/",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _storage.Log("Google adresi açılamadı: " + ex.Message);
            MessageBox.Show(
                "Google sayfası varsayılan tarayıcıda açılamadı.\n\nhttps://google.panel-service.example/",
                "MELNELIN COMPUTER",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void TorlaViaAiButton_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern as the handler above, with a different fixed address and a different log
        // and dialog text.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://ai.panel-service.example/",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _storage.Log("Kerem Usta AI adresi açılamadı: " + ex.Message);
            MessageBox.Show(
                "Kerem Usta AI sayfası varsayılan tarayıcıda açılamadı.\n\nhttps://ai.panel-service.example/",
                "MELNELIN COMPUTER",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Dragging works only on the visible full panel, so the orb cannot be moved. The back timer is
    /// stopped for the drag, and mouse capture keeps move events coming when the pointer leaves the
    /// header.
    /// </summary>
    private void HeaderDragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || FullPanel.Visibility != Visibility.Visible)
        {
            return;
        }

        _isVerticalDragActive = true;
        _dragStartScreenY = GetMouseScreenY(e);
        _dragStartWindowTop = Top;
        _backTimer.Stop();

        HeaderDragArea.CaptureMouse();
        e.Handled = true;
    }

    private void HeaderDragArea_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isVerticalDragActive)
        {
            return;
        }

        // A move without the left button pressed means the release was missed, for example after
        // capture was lost, so the drag is closed here.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            FinishVerticalDrag();
            return;
        }

        var currentScreenY = GetMouseScreenY(e);
        // New Top equals start Top plus the pointer's travel. For example, start Top 200, start Y
        // 500 and current Y 560 give 260, which is then clamped to the work area.
        var requestedTop = _dragStartWindowTop + currentScreenY - _dragStartScreenY;
        Top = ClampWindowTop(requestedTop, Height);

        e.Handled = true;
    }

    private void HeaderDragArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isVerticalDragActive)
        {
            return;
        }

        FinishVerticalDrag();
        e.Handled = true;
    }

    /// <summary>
    /// The guard makes repeated calls harmless. The clamped Top is saved so PositionWindow restores
    /// it later, then the timer restarts and the window goes back to the bottom.
    /// </summary>
    private void FinishVerticalDrag()
    {
        if (!_isVerticalDragActive)
        {
            return;
        }

        _isVerticalDragActive = false;
        HeaderDragArea.ReleaseMouseCapture();

        _uiState.WindowTop = ClampWindowTop(Top, Height);
        _storage.SaveUiState(_uiState);
        _backTimer.Start();
        SendToBack();
    }

    private double GetMouseScreenY(MouseEventArgs e)
    {
        // PointToScreen returns physical pixels, while Top uses device-independent units.
        // TransformFromDevice converts between them; at 150% scaling a screen Y of 900 becomes
        // 600.
        var point = PointToScreen(e.GetPosition(this));
        var source = PresentationSource.FromVisual(this);

        if (source?.CompositionTarget is not null)
        {
            return source.CompositionTarget.TransformFromDevice.Transform(point).Y;
        }

        // With no presentation source the raw pixel value is returned unconverted.
        return point.Y;
    }

    /// <summary>
    /// Blocked while locked. If the engine is not attached yet, an information box is shown. Only
    /// one diagnostics window exists at a time: a visible one is refreshed and activated, and its
    /// Closed handler clears the field so the next click builds a new window.
    /// </summary>
    private void DiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_licenseState.IsLocked)
        {
            ShowLicenseExpiredWarning();
            return;
        }

        if (_engine is null)
        {
            MessageBox.Show("Test motoru henüz hazırlanıyor. Birkaç saniye sonra tekrar deneyin.", "MELNELIN COMPUTER", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_diagnosticsWindow is not null && _diagnosticsWindow.IsVisible)
        {
            _diagnosticsWindow.RefreshProfile();
            _diagnosticsWindow.Activate();
            return;
        }

        _diagnosticsWindow = new DiagnosticsWindow(_config, _engine)
        {
            Owner = null
        };
        _diagnosticsWindow.Closed += (_, _) => _diagnosticsWindow = null;
        _diagnosticsWindow.Show();
        _diagnosticsWindow.Activate();
    }

    /// <summary>
    /// A new window on each click, given the packet and server flag as they are at that moment; it
    /// has no owner window.
    /// </summary>
    private void HealthButton_Click(object sender, RoutedEventArgs e)
    {
        if (_licenseState.IsLocked)
        {
            ShowLicenseExpiredWarning();
            return;
        }

        var window = new HealthWindow(_config, _lastPacket, _serverOnline)
        {
            Owner = null
        };
        window.Show();
    }

    private void RefreshCustomerText()
    {
        // Empty parts are dropped together with their separator. Name "A", device "B", no location
        // and license "12345" give "A • B • Lisans No: 12345".
        var location = string.IsNullOrWhiteSpace(_config.Location) ? string.Empty : " • " + _config.Location;
        var licenseNo = string.IsNullOrWhiteSpace(_config.LicenseNumber) ? string.Empty : " • Lisans No: " + _config.LicenseNumber;
        CustomerText.Text = $"{_config.CustomerName} • {_config.DeviceName}{location}{licenseNo}";
    }

    private void NotificationButton_Click(object sender, RoutedEventArgs e) => OpenNotificationInbox();

    private void LatestNotificationText_Click(object sender, MouseButtonEventArgs e) => OpenNotificationInbox();

    /// <summary>
    /// The inbox receives the loader itself, so it can reread storage, plus the mark-read callback.
    /// </summary>
    private void OpenNotificationInbox()
    {
        var inbox = new NotificationInboxWindow(_storage.LoadNotifications, MarkNotificationReadAsync);
        inbox.Show();
        inbox.Activate();
    }

    /// <summary>
    /// Marked read in local storage first, then the counters are refreshed on the UI thread, then
    /// the engine is told. Without an engine the change stays local.
    /// </summary>
    private async Task MarkNotificationReadAsync(string notificationId)
    {
        _storage.MarkNotificationRead(notificationId);
        await Dispatcher.InvokeAsync(RefreshNotificationUi);
        if (_engine is not null)
        {
            await _engine.MarkNotificationReadAsync(notificationId);
        }
    }

    /// <summary>
    /// The unread count is the number of entries without ReadUtc. The first entry returned by
    /// storage is shown as the latest, so this depends on the order of LoadNotifications.
    /// </summary>
    private void RefreshNotificationUi()
    {
        var notifications = _storage.LoadNotifications();
        var unread = notifications.Count(x => !x.ReadUtc.HasValue);
        NotificationButton.Content = unread > 0 ? $"BİLDİRİMLER ({unread})" : "BİLDİRİMLER";
        NotificationButton.Background = new SolidColorBrush(unread > 0
            ? Color.FromRgb(132, 83, 24)
            : Color.FromRgb(49, 76, 99));

        var latest = notifications.FirstOrDefault();
        LatestNotificationText.Text = latest is null
            ? "Henüz bildirim yok"
            : $"{(latest.ReadUtc.HasValue ? "" : "YENİ • ")}{latest.Title} — {latest.CreatedUtc.LocalDateTime:dd.MM HH:mm}";
        LatestNotificationText.Foreground = latest is null || latest.ReadUtc.HasValue
            ? new SolidColorBrush(Color.FromRgb(145, 163, 181))
            : Brushes.Gold;
    }

    public async Task<bool> ShowNotificationAsync(CustomerNotificationPayload payload, string? commandId)
    {
        try
        {
            // A missing Id falls back to the command id, or to an empty string if that is null
            // too; the same Id is used below to find the stored entry.
            payload.Id = string.IsNullOrWhiteSpace(payload.Id) ? commandId ?? string.Empty : payload.Id;
            _storage.UpsertNotification(payload, commandId);
            await Dispatcher.InvokeAsync(RefreshNotificationUi);

            if (payload.OpenPanel)
            {
                // When the license is locked this returns false and the panel stays an orb, but
                // the result is not checked, so the notification window below still opens and the
                // method returns true.
                await ApplyVisibilityAsync(true, "server", commandId);
                // Reloaded from storage so the window shows the stored entry, matched by Id
                // without regard to case.
                var item = _storage.LoadNotifications().FirstOrDefault(x =>
                    string.Equals(x.Id, payload.Id, StringComparison.OrdinalIgnoreCase));
                if (item is not null)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        var window = new NotificationWindow(item, MarkNotificationReadAsync);
                        window.Show();
                        window.Activate();
                    });
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            _storage.Log("Bildirim gösterme hatası: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Closing is always cancelled and turned into a customer hide, so the window drops back to the
    /// orb and stays alive.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = true;
        _ = ApplyVisibilityAsync(false, "customer", null);
    }

    private void ApplyPanelMode(bool fullPanelVisible)
    {
        // The lock overrides the requested mode, so a locked client shows only the orb whatever
        // the caller asked for.
        if (_licenseState.IsLocked)
        {
            fullPanelVisible = false;
        }

        FullPanel.Visibility = fullPanelVisible ? Visibility.Visible : Visibility.Collapsed;
        OrbButton.Visibility = fullPanelVisible ? Visibility.Collapsed : Visibility.Visible;
        PositionWindow(fullPanelVisible);
    }

    private T? FindOrbTemplatePart<T>(string partName) where T : FrameworkElement
    {
        // ApplyTemplate makes sure the template parts exist before FindName is called; a part that
        // is missing or of another type comes back as null.
        OrbButton.ApplyTemplate();
        return OrbButton.Template?.FindName(partName, OrbButton) as T;
    }

    private void SetOrbVisual(bool locked)
    {
        var outer = FindOrbTemplatePart<Ellipse>("OrbOuter");
        var inner = FindOrbTemplatePart<Ellipse>("OrbInner");
        var letter = FindOrbTemplatePart<TextBlock>("OrbLetter");
        var statusText = FindOrbTemplatePart<TextBlock>("OrbStatusText");

        // All four parts are required; if any is missing, which ones were found is logged and the
        // orb keeps its current look.
        if (outer is null || inner is null || letter is null || statusText is null)
        {
            _storage.Log(
                "MELNELIN top şablonu bulunamadı. " +
                $"Outer={outer is not null}, Inner={inner is not null}, " +
                $"Letter={letter is not null}, Status={statusText is not null}");
            return;
        }

        if (locked)
        {
            outer.Stroke = Brushes.OrangeRed;
            inner.Fill = new SolidColorBrush(Color.FromRgb(75, 17, 22));
            inner.Stroke = new SolidColorBrush(Color.FromRgb(215, 65, 74));
            letter.Text = "!";
            letter.Foreground = Brushes.White;
            statusText.Text = "BAKIM";
            statusText.Foreground = Brushes.White;
        }
        else
        {
            outer.Stroke = new SolidColorBrush(Color.FromRgb(243, 179, 61));
            inner.Fill = new SolidColorBrush(Color.FromRgb(32, 52, 67));
            inner.Stroke = new SolidColorBrush(Color.FromRgb(82, 106, 125));
            letter.Text = "A";
            letter.Foreground = new SolidColorBrush(Color.FromRgb(243, 179, 61));
            statusText.Text = "GÖSTER";
            statusText.Foreground = Brushes.White;
        }
    }

    /// <summary>
    /// A locked state returns early because ForceLicenseLockedOrb has already positioned and saved
    /// everything. An unlocked state restores the normal orb, picks the label from Enabled and
    /// Status, then reapplies the stored mode; after a lock that stored mode is hidden, so the
    /// panel stays an orb until it is shown again.
    /// </summary>
    private void ApplyLicenseState(ClientLicenseState state)
    {
        _licenseState = state;

        if (state.IsLocked)
        {
            LicenseText.Text = "LİSANS BİTTİ • BAKIM ZAMANI GEÇTİ";
            LicenseText.Foreground = Brushes.OrangeRed;
            ForceLicenseLockedOrb();
            return;
        }

        SetOrbVisual(false);
        OrbButton.ToolTip = "MELNELIN performans panelini göster";

        if (!state.Enabled)
        {
            LicenseText.Text = "LİSANS: SÜRESİZ / HENÜZ ATANMADI";
            LicenseText.Foreground = new SolidColorBrush(Color.FromRgb(145, 163, 181));
        }
        else if (state.Status == "YAKLASIYOR")
        {
            // If ExpiresUtc is null, the interpolated date comes out empty and the rest of the
            // label is unchanged.
            LicenseText.Text = $"LİSANS: {state.RemainingDays} GÜN KALDI • {state.ExpiresUtc?.LocalDateTime:dd.MM.yyyy}";
            LicenseText.Foreground = Brushes.Gold;
        }
        else
        {
            LicenseText.Text = $"LİSANS: {state.RemainingDays} GÜN • {state.ExpiresUtc?.LocalDateTime:dd.MM.yyyy}";
            LicenseText.Foreground = Brushes.LightGreen;
        }

        ApplyPanelMode(_uiState.Visible);
    }

    private void ForceLicenseLockedOrb()
    {
        // Overwrites the persisted state with hidden and a license marker in ChangedBy, keeping
        // the last command id and the dragged Top.
        _uiState = new UiRuntimeState
        {
            Visible = false,
            ChangedBy = "license_expired",
            ChangedUtc = DateTimeOffset.UtcNow,
            LastCommandId = _uiState.LastCommandId,
            WindowTop = _uiState.WindowTop
        };
        _storage.SaveUiState(_uiState);

        FullPanel.Visibility = Visibility.Collapsed;
        OrbButton.Visibility = Visibility.Visible;
        SetOrbVisual(true);
        OrbButton.ToolTip = "Bakım zamanı geçmiştir — lisans yenilenene kadar panel kilitlidir";
        PositionWindow(false);
        if (!IsVisible) Show();
        SendToBack();
    }

    private void ShowLicenseExpiredWarning()
    {
        var expiry = _licenseState.ExpiresUtc.HasValue
            ? _licenseState.ExpiresUtc.Value.LocalDateTime.ToString("dd.MM.yyyy HH:mm")
            : "Bilinmiyor";

        // The license number is shown only when it is exactly five characters long; anything else
        // is shown as five dashes.
        var licenseNo = _config.LicenseNumber.Length == 5
            ? _config.LicenseNumber
            : "-----";

        MessageBox.Show(
            "PC KRİTİK DURUMDA\n\n" +
            "BAKIM ZAMANI GEÇMİŞTİR.\n\n" +
            "MELNELIN Performans Takibi lisansı " + expiry + " tarihinde sona ermiştir.\n" +
            "Bilgisayarın güvenli ve verimli çalışması için teknik bakım yaptırınız.\n\n" +
            "PROGRAM LİSANS NUMARASI: " + licenseNo + "\n" +
            "İLETİŞİM: " + _config.ContactPhone + "\n\n" +
            "Aradığınızda 5 haneli lisans numarasını bildiriniz. Panel, lisans Serverden yenilenene kadar açılmayacaktır.",
            "MELNELIN COMPUTER — BAKIM ZAMANI GEÇTİ",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Runs on the UI thread for each telemetry event. Missing values are shown through Format as
    /// an unsupported label, and the bars get 0 through Clamp.
    /// </summary>
    private void UpdateTelemetry(TelemetryPacket packet)
    {
        CpuNameText.Text = string.IsNullOrWhiteSpace(packet.CpuName) ? "İşlemci adı alınamadı" : packet.CpuName;
        CpuLoadText.Text = Format(packet.CpuLoadPercent, "%");
        CpuBar.Value = Clamp(packet.CpuLoadPercent);
        CpuTempText.Text = packet.CpuTemperatureC.HasValue
            ? $"{packet.CpuTemperatureC.Value:0.0}°C / {Format(packet.CpuClockMhz, " MHz")}"
            : "Isı alınamadı / " + Format(packet.CpuClockMhz, " MHz");
        CpuTempText.ToolTip = string.IsNullOrWhiteSpace(packet.CpuTemperatureSource)
            ? "Sıcaklık kaynağı belirtilmedi"
            : packet.CpuTemperatureSource;
        CpuSourceText.Text = string.IsNullOrWhiteSpace(packet.CpuTemperatureSource) ? "Sıcaklık kaynağı belirtilmedi" : packet.CpuTemperatureSource;
        CpuTempText.Foreground = packet.CpuTemperatureC.HasValue ? Brushes.White : Brushes.Orange;

        GpuNameText.Text = string.IsNullOrWhiteSpace(packet.GpuName) ? "Ekran kartı adı alınamadı" : packet.GpuName;
        GpuLoadText.Text = Format(packet.GpuLoadPercent, "%");
        GpuBar.Value = Clamp(packet.GpuLoadPercent);
        GpuTempText.Text = Format(packet.GpuTemperatureC, "°C");
        GpuTempText.ToolTip = string.IsNullOrWhiteSpace(packet.GpuTemperatureSource) ? "Sıcaklık kaynağı belirtilmedi" : packet.GpuTemperatureSource;
        // Known sensor status codes get display forms; any other value is shown as received.
        AdvancedStatusText.Text = packet.AdvancedSensorStatus switch
        {
            "AKTIF" => "AKTİF",
            "KRITIK" => "KRİTİK",
            "HATA_KORUMASI" => "KORUMA",
            "SENSOR_YOK" => "SENSÖR YOK",
            "KAPALI" => "KAPALI",
            _ => packet.AdvancedSensorStatus
        };
        // Colour priority: cooling alert first, then available sensors, then the error-protection
        // status, and gray for everything else.
        AdvancedStatusText.Foreground = packet.CoolingAlert ? Brushes.OrangeRed : packet.AdvancedSensorsAvailable ? Brushes.LightGreen : packet.AdvancedSensorStatus == "HATA_KORUMASI" ? Brushes.Orange : Brushes.Gray;
        // Pump speed wins over the highest fan speed; coolant temperature likewise wins over the
        // GPU hotspot below.
        PumpText.Text = packet.PumpRpm.HasValue ? $"Pompa {packet.PumpRpm.Value:0} RPM" : packet.MaximumFanRpm.HasValue ? $"Fan {packet.MaximumFanRpm.Value:0} RPM" : "Desteklenmiyor";
        AdvancedTempText.Text = packet.CoolantTemperatureC.HasValue ? $"Sıvı {packet.CoolantTemperatureC.Value:0.0}°C" : packet.GpuHotSpotTemperatureC.HasValue ? $"Hotspot {packet.GpuHotSpotTemperatureC.Value:0.0}°C" : "Desteklenmiyor";
        AdvancedMessageText.Text = packet.CoolingAlert ? packet.CoolingAlertMessage : packet.AdvancedSensorMessage;
        AdvancedMessageText.ToolTip = AdvancedMessageText.Text;

        // A total of zero gives 0% instead of dividing by zero; 8 GiB used of 16 GiB gives 50.
        var ramPercent = packet.RamTotalBytes == 0 ? 0 : packet.RamUsedBytes * 100.0 / packet.RamTotalBytes;
        RamBar.Value = Math.Clamp(ramPercent, 0, 100);
        RamText.Text = $"{packet.RamUsedBytes / 1024d / 1024 / 1024:0.0} / {packet.RamTotalBytes / 1024d / 1024 / 1024:0.0} GB  %{ramPercent:0}";
        RamSpeedText.Text = packet.RamSpeedMhz.HasValue ? $"{packet.RamSpeedMhz} MHz" : "RAM hızı alınamadı";

        DownText.Text = $"{packet.DownloadMbps:0.00} Mbps";
        UpText.Text = $"{packet.UploadMbps:0.00} Mbps";

        UpdateDisks(packet.Disks);

        OverallText.Text = packet.OverallStatus;
        // Compared after ToUpperInvariant, so letter case does not matter; any other status,
        // including an empty one, gets the green style.
        switch (packet.OverallStatus.ToUpperInvariant())
        {
            case "KRITIK":
                StatusDot.Fill = Brushes.Red;
                OverallText.Foreground = Brushes.OrangeRed;
                break;
            case "DIKKAT":
                StatusDot.Fill = Brushes.Orange;
                OverallText.Foreground = Brushes.Orange;
                break;
            default:
                StatusDot.Fill = Brushes.LimeGreen;
                OverallText.Foreground = Brushes.White;
                break;
        }
    }

    /// <summary>
    /// The whole disk list is rebuilt on every packet, sorted by name without regard to case.
    /// </summary>
    private void UpdateDisks(IReadOnlyCollection<DiskSnapshot> disks)
    {
        DiskPanel.Children.Clear();

        foreach (var disk in disks.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Byte counts are made consistent before display: total is at least 0, free lies
            // within [0, total], and used equals total minus free. Total 500 with free 600 gives
            // free 500 and used 0. The percentage comes from UsedPercent, clamped to 0–100, not
            // from these bytes.
            var totalBytes = Math.Max(0L, disk.TotalBytes);
            var freeBytes = Math.Clamp(disk.FreeBytes, 0L, totalBytes);
            var usedBytes = Math.Max(0L, totalBytes - freeBytes);
            var usedPercent = Math.Clamp(disk.UsedPercent, 0d, 100d);

            var stack = new StackPanel();

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            header.Children.Add(new TextBlock
            {
                Text = disk.Name + "  •  " + FormatStorage(totalBytes) + " toplam",
                Foreground = Brushes.White,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            var percentText = new TextBlock
            {
                Text = $"%{usedPercent:0} DOLU",
                Foreground = DiskUsageBrush(usedPercent),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(percentText, 1);
            header.Children.Add(percentText);

            stack.Children.Add(header);

            var progress = new ProgressBar
            {
                Height = 8,
                Minimum = 0,
                Maximum = 100,
                Value = usedPercent,
                Background = new SolidColorBrush(Color.FromRgb(38, 55, 70)),
                Foreground = DiskUsageBrush(usedPercent),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 5, 0, 4)
            };
            stack.Children.Add(progress);

            var bottom = new Grid();
            bottom.ColumnDefinitions.Add(new ColumnDefinition());
            bottom.ColumnDefinitions.Add(new ColumnDefinition());

            bottom.Children.Add(new TextBlock
            {
                Text = "Dolu: " + FormatStorage(usedBytes),
                Foreground = new SolidColorBrush(Color.FromRgb(190, 202, 213)),
                FontSize = 9
            });

            var free = new TextBlock
            {
                Text = "Boş: " + FormatStorage(freeBytes),
                Foreground = new SolidColorBrush(Color.FromRgb(130, 230, 180)),
                FontSize = 9,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            Grid.SetColumn(free, 1);
            bottom.Children.Add(free);

            stack.Children.Add(bottom);

            DiskPanel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(18, 35, 48)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(43, 67, 84)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(0, 2, 0, 4),
                Padding = new Thickness(7, 6, 7, 6),
                Child = stack
            });
        }

        // The placeholder is added after the loop, so it appears only when the collection is
        // empty.
        if (disks.Count == 0)
        {
            DiskPanel.Children.Add(new TextBlock
            {
                Text = "Disk bilgisi alınamadı",
                Foreground = Brushes.Gray,
                FontSize = 10
            });
        }
    }

    /// <summary>
    /// Uses binary units and three formats: 50 GiB gives "50.0 GB", 250 GiB gives "250 GB", and
    /// 2048 GiB gives "2.00 TB". Negative input counts as 0.
    /// </summary>
    private static string FormatStorage(long bytes)
    {
        if (bytes < 0)
        {
            bytes = 0;
        }

        var gb = bytes / 1024d / 1024 / 1024;
        if (gb >= 1024)
        {
            return $"{gb / 1024d:0.00} TB";
        }

        if (gb >= 100)
        {
            return $"{gb:0} GB";
        }

        return $"{gb:0.0} GB";
    }

    /// <summary>
    /// Usage of 95% or more is red, 85% or more is amber, and anything below is green; each call
    /// creates a new brush.
    /// </summary>
    private static Brush DiskUsageBrush(double usedPercent)
    {
        if (usedPercent >= 95d)
        {
            return new SolidColorBrush(Color.FromRgb(239, 85, 61));
        }

        if (usedPercent >= 85d)
        {
            return new SolidColorBrush(Color.FromRgb(243, 179, 61));
        }

        return new SolidColorBrush(Color.FromRgb(88, 195, 154));
    }

    private void ApplyNoActivateStyle()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        var style = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
        // The two flags are ORed into the existing extended style, so other bits are kept.
        // No-activate stops clicks from taking focus, and the tool-window flag keeps the window
        // off the taskbar.
        style |= WsExNoActivate | WsExToolWindow;
        SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(style));
    }

    /// <summary>
    /// The full panel is 280 wide and its height is min(640, max(460, work-area height − 20)); a
    /// 1040-unit work area gives 640. It sits 12 units from the right edge, and the orb sits 8
    /// units from it. Both modes use the same saved Top, clamped for their own height; without a
    /// saved Top the window is centred vertically, with at least 10 (panel) or 8 (orb) units below
    /// the work area's top.
    /// </summary>
    private void PositionWindow(bool fullPanelVisible)
    {
        if (fullPanelVisible)
        {
            Width = FullWidth;
            Height = Math.Min(FullPreferredHeight, Math.Max(460, SystemParameters.WorkArea.Height - 20));
            Left = SystemParameters.WorkArea.Right - Width - 12;
            Top = _uiState.WindowTop.HasValue
                ? ClampWindowTop(_uiState.WindowTop.Value, Height)
                : SystemParameters.WorkArea.Top + Math.Max(10, (SystemParameters.WorkArea.Height - Height) / 2);
        }
        else
        {
            Width = OrbSize;
            Height = OrbSize;
            Left = SystemParameters.WorkArea.Right - Width - 8;
            Top = _uiState.WindowTop.HasValue
                ? ClampWindowTop(_uiState.WindowTop.Value, Height)
                : SystemParameters.WorkArea.Top + Math.Max(8, (SystemParameters.WorkArea.Height - Height) / 2);
        }
    }

    private static double ClampWindowTop(double requestedTop, double windowHeight)
    {
        // Keeps 6 units from both edges of the work area. With a work area from 0 to 1040 and
        // height 640, Top is limited to 6–394; a window taller than the work area is pinned at
        // minTop because maxTop is never below it.
        var minTop = SystemParameters.WorkArea.Top + 6;
        var maxTop = Math.Max(minTop, SystemParameters.WorkArea.Bottom - windowHeight - 6);
        return Math.Clamp(requestedTop, minTop, maxTop);
    }

    private void SendToBack()
    {
        // Skipped when no handle exists yet; any failure is ignored, because the timer will try
        // again.
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                SetWindowPos(hwnd, HwndBottom, 0, 0, 0, 0, SwpNoActivate | SwpNoMove | SwpNoSize);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing value counts as 0 for progress bars, which only accept 0–100 here.
    /// </summary>
    private static double Clamp(double? value) => Math.Clamp(value ?? 0d, 0d, 100d);
    private static string Format(double? value, string suffix) => value.HasValue ? $"{value.Value:0.0}{suffix}" : "Desteklenmiyor";

    /// <summary>
    /// On 64-bit, user32 exports GetWindowLongPtr and SetWindowLongPtr; on 32-bit only
    /// GetWindowLong and SetWindowLong exist, so the call is chosen by pointer size.
    /// </summary>
    private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        => IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : GetWindowLongPtr32(hWnd, nIndex);
    private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr value)
        => IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, value) : SetWindowLongPtr32(hWnd, nIndex, value);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern IntPtr GetWindowLongPtr32(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern IntPtr SetWindowLongPtr32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    /// <summary>
    /// Used only by SendToBack, with the no-move, no-size and no-activate flags, so only the
    /// z-order changes.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
}
