/*
 * Fills a device health window in two passes. The constructor fills a quick test from the
 * telemetry snapshot and online flag it is given. Once the window has loaded, it fetches a health
 * summary from the server and fills the report fields. The application section keeps the five
 * most-used applications in _topApplications and builds one button per entry, whose Tag is that
 * entry's index. It then shows the first entry's details, and later clicks read from the same
 * list. Static helpers turn nullable values, durations and threshold checks into display text.
 */
using ObtaLia.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObtaLia.Client;

public partial class HealthWindow
{
    private readonly ClientConfig _config;
    private readonly TelemetryPacket? _latest;
    private readonly bool _serverOnline;
    private readonly ServerClient _server = new();
    /// <summary>
    /// Starts empty, so ShowApplicationDetail's bounds check rejects every index until
    /// FillApplicationReport replaces the whole list.
    /// </summary>
    private IReadOnlyList<ApplicationPerformanceSummary> _topApplications = Array.Empty<ApplicationPerformanceSummary>();

    public HealthWindow(ClientConfig config, TelemetryPacket? latest, bool serverOnline)
    {
        _config = config;
        _latest = latest;
        _serverOnline = serverOnline;
        InitializeComponent();
        DeviceText.Text = $"{config.CustomerName} • {config.DeviceName}";
        // The server report loads only after the window has loaded, so the quick test below
        // appears first. The async handler relies on LoadReportAsync catching its own exceptions.
        Loaded += async (_, _) => await LoadReportAsync();
        // Runs after InitializeComponent because it writes to named controls that exist only after
        // that call.
        FillQuickTest();
    }

    private void FillQuickTest()
    {
        // Without a snapshot, every quick field gets a waiting placeholder, and only the
        // connection line reflects the online flag.
        if (_latest is null)
        {
            QuickCpuText.Text = QuickTempText.Text = QuickRamText.Text = QuickDiskText.Text = "Veri bekleniyor";
            QuickInternetText.Text = _serverOnline ? "Bağlı" : "Çevrim dışı";
            QuickResultText.Text = "Genel sonuç: Veri bekleniyor";
            QuickSuggestionText.Text = "İlk performans ölçümü tamamlandığında hızlı test sonucu oluşur.";
            return;
        }

        // Guards against a zero total. For example, 7 GB used of 8 GB gives 87.5, which the RAM
        // line below marks as Dikkat.
        var ramPercent = _latest.RamTotalBytes == 0 ? 0 : _latest.RamUsedBytes * 100.0 / _latest.RamTotalBytes;
        // The fullest disk decides. With no disks the value is 0, so the disk line and disk
        // suggestion never trigger.
        var diskPercent = _latest.Disks.Count == 0 ? 0 : _latest.Disks.Max(x => x.UsedPercent);

        // A null load fails the pattern and is shown as İyi.
        QuickCpuText.Text = _latest.CpuLoadPercent is >= 90 ? "Dikkat" : "İyi";
        // Arms are tried top to bottom, so 92 takes the first arm and 85 the second. A null
        // reading gets its own label instead of Normal.
        QuickTempText.Text = _latest.CpuTemperatureC switch
        {
            >= 90 => "Kritik",
            >= 80 => "Dikkat",
            null => "Sensör yok",
            _ => "Normal"
        };
        QuickRamText.Text = ramPercent >= 95 ? "Kritik" : ramPercent >= 85 ? "Dikkat" : "Yeterli";
        QuickDiskText.Text = diskPercent >= 97 ? "Kritik" : diskPercent >= 90 ? "Dikkat" : "İyi";
        QuickInternetText.Text = _serverOnline ? "İyi" : "Çevrim dışı";
        // The label comes from the same thresholds HealthLabel applies. For example, a score of 82
        // shows as 82 / 100 — Dikkat.
        QuickResultText.Text = $"Genel sonuç: {_latest.HealthScore} / 100 — {HealthLabel(_latest.HealthScore)}";

        var suggestions = new List<string>();
        if (diskPercent >= 90) suggestions.Add("Disk doluluğu azaltılmalı ve boş alan artırılmalıdır.");
        if (ramPercent >= 85) suggestions.Add("RAM kullanımı yüksek; açık uygulamalar kontrol edilmelidir.");
        // A null temperature makes the lifted comparison false, so no heat suggestion is added
        // without a sensor.
        if (_latest.CpuTemperatureC >= 80) suggestions.Add("İşlemci sıcaklığı yükselmiş; fan ve termal bakım kontrolü önerilir.");
        if (!_serverOnline) suggestions.Add("İnternet geldiğinde raporlar serverle eşitlenecektir.");
        // With several suggestions triggered, they are joined with spaces after a single Öneri
        // prefix.
        QuickSuggestionText.Text = suggestions.Count == 0 ? "Öneri: Sistem değerleri normal görünüyor." : "Öneri: " + string.Join(" ", suggestions);
    }

    private async Task LoadReportAsync()
    {
        try
        {
            // Passes 168 as the second argument. A null result is treated as a failed request, and
            // its reason is read from LastError.
            var report = await _server.GetHealthSummaryAsync(_config, 168);
            if (report is null)
            {
                StatusText.Text = "Rapor alınamadı: " + _server.LastError;
                StatusText.Foreground = Brushes.Orange;
                return;
            }

            HealthScoreText.Text = report.HealthScore.ToString();
            HealthLabelText.Text = report.HealthLabel;
            HealthMessageText.Text = string.IsNullOrWhiteSpace(report.HealthMessage)
                ? "Geçmiş ölçümlere göre bilgisayarınızın sağlık değerlendirmesi."
                : report.HealthMessage;

            LastMaintenanceText.Text = Date(report.LastMaintenanceDate);
            NextMaintenanceText.Text = Date(report.NextMaintenanceDate);
            // For example, -3 shows as 3 days passed, 0 as today, and null as not set.
            MaintenanceDaysText.Text = report.DaysUntilMaintenance switch
            {
                null => "Ayarlanmadı",
                < 0 => $"{Math.Abs(report.DaysUntilMaintenance.Value)} gün geçti",
                0 => "Bugün",
                _ => $"{report.DaysUntilMaintenance} gün"
            };
            MaintenanceActionsText.Text = FormatActions(report.MaintenanceActions);
            MaintenanceNoteText.Text = report.MaintenanceNote;

            AvgCpuText.Text = Value(report.AverageCpuTemperatureC, "°C");
            MaxCpuText.Text = Value(report.MaximumCpuTemperatureC, "°C");
            AvgRamText.Text = Value(report.AverageRamPercent, "%");
            MaxRamText.Text = Value(report.MaximumRamPercent, "%");
            UptimeText.Text = $"{report.CurrentUptimeHours:0.0} saat";
            ShutdownText.Text = report.UnexpectedShutdowns7Days.ToString();
            LastBootText.Text = Value(report.LastBootDurationSeconds, " sn");
            AvgBootText.Text = Value(report.AverageBootDurationSeconds, " sn");
            // With no last blue-screen time, only the 7-day count is shown, or Yok when it is
            // zero. Otherwise the count is followed by the local time of the last event.
            BlueScreenText.Text = report.LastBlueScreenUtc is null
                ? (report.BlueScreens7Days == 0 ? "Yok" : report.BlueScreens7Days.ToString())
                : $"{report.BlueScreens7Days} • {report.LastBlueScreenUtc.Value.LocalDateTime:dd.MM.yyyy HH:mm}";
            // Only positive changes get an explicit plus, since formatting adds the minus itself.
            // So 2.34 becomes +2.3 GB, -1.2 stays -1.2 GB, and 0 shows as 0.0 GB.
            DiskChangeText.Text = report.DiskFreeChangeGb is null
                ? "—"
                : $"{(report.DiskFreeChangeGb.Value > 0 ? "+" : "")}{report.DiskFreeChangeGb.Value:0.0} GB";

            FillApplicationReport(report.TopApplications);

            StatusText.Text = $"Rapor güncellendi: {DateTime.Now:HH:mm}";
            StatusText.Foreground = Brushes.LightGreen;
        }
        catch (Exception ex)
        {
            // Any exception from the request or from formatting lands here, and fields already
            // filled earlier in the try keep their new values.
            StatusText.Text = "Rapor hatası: " + ex.Message;
            StatusText.Foreground = Brushes.Orange;
        }
    }

    private void FillApplicationReport(IReadOnlyList<ApplicationPerformanceSummary> applications)
    {
        // A null list is treated as empty. Sorting by active seconds and keeping five means button
        // numbers are usage ranks.
        _topApplications = (applications ?? Array.Empty<ApplicationPerformanceSummary>())
            .OrderByDescending(x => x.ActiveSeconds)
            .Take(5)
            .ToList();

        // Clearing first keeps repeated calls from stacking old buttons beside new ones.
        ApplicationButtonsPanel.Children.Clear();

        // With nothing to show, the detail panel is hidden so stale details from an earlier call
        // are not left visible.
        if (_topApplications.Count == 0)
        {
            ApplicationEmptyText.Visibility = Visibility.Visible;
            ApplicationDetailsBorder.Visibility = Visibility.Collapsed;
            return;
        }

        ApplicationEmptyText.Visibility = Visibility.Collapsed;

        for (var i = 0; i < _topApplications.Count; i++)
        {
            var app = _topApplications[i];
            // Tag holds the index into _topApplications that the click handler reads back.
            var button = new Button
            {
                Content = $"{i + 1}. {app.DisplayName}",
                Tag = i,
                Margin = new Thickness(0, 0, 7, 7),
                Padding = new Thickness(11, 7, 11, 7),
                Background = new SolidColorBrush(Color.FromRgb(38, 60, 75)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(68, 96, 115)),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"{Duration(app.ActiveSeconds)} • {app.SessionCount} oturum"
            };
            button.Click += (_, _) => ShowApplicationDetail(Convert.ToInt32(button.Tag), button);
            ApplicationButtonsPanel.Children.Add(button);
        }

        // The list is non-empty here, so Children[0] exists and the most-used application is
        // selected by default.
        ShowApplicationDetail(0, ApplicationButtonsPanel.Children[0] as Button);
    }

    private void ShowApplicationDetail(int index, Button? selectedButton)
    {
        // Rejects indexes outside the current list, including any index while the list is still
        // empty.
        if (index < 0 || index >= _topApplications.Count) return;

        // Resets every button to the colors used when it was created. These values must match
        // FillApplicationReport, or unselected buttons would look different from fresh ones.
        foreach (var button in ApplicationButtonsPanel.Children.OfType<Button>())
        {
            button.Background = new SolidColorBrush(Color.FromRgb(38, 60, 75));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(68, 96, 115));
        }

        if (selectedButton is not null)
        {
            selectedButton.Background = new SolidColorBrush(Color.FromRgb(100, 70, 20));
            selectedButton.BorderBrush = new SolidColorBrush(Color.FromRgb(243, 179, 61));
        }

        // Every detail line is rewritten for the chosen entry, so nothing from the previously
        // selected application remains.
        var app = _topApplications[index];
        ApplicationTitleText.Text = app.DisplayName;
        ApplicationSubtitleText.Text = app.ProcessName + ".exe • Son kullanım: " + DateTimeText(app.LastSeenUtc);
        ApplicationDurationText.Text = $"{Duration(app.ActiveSeconds)}\n{app.SessionCount} oturum";
        ApplicationCpuText.Text = AverageMaximum(app.AverageProcessCpuPercent, app.MaximumProcessCpuPercent, "%");
        ApplicationRamText.Text = AverageMaximum(app.AverageProcessRamMb, app.MaximumProcessRamMb, " MB");
        ApplicationSystemLoadText.Text = $"CPU {AverageMaximum(app.AverageSystemCpuPercent, app.MaximumSystemCpuPercent, "%")}\n" +
                                         $"GPU {AverageMaximum(app.AverageSystemGpuPercent, app.MaximumSystemGpuPercent, "%")}";
        ApplicationCpuTemperatureText.Text = AverageMaximum(app.AverageCpuTemperatureC, app.MaximumCpuTemperatureC, "°C");
        ApplicationGpuTemperatureText.Text = AverageMaximum(app.AverageGpuTemperatureC, app.MaximumGpuTemperatureC, "°C");

        var (heatText, heatBrush) = HeatEvaluation(app);
        var loadText = LoadEvaluation(app);
        ApplicationEvaluationText.Text =
            $"Isı değerlendirmesi: {heatText}\n" +
            $"Kullanım profili: {loadText}\n" +
            "Not: Bu rapor FPS ölçmez; uygulama açıkken bilgisayarın yük ve sıcaklık davranışını gösterir.";
        // The whole evaluation text takes the heat result's color, not just the heat line.
        ApplicationEvaluationText.Foreground = heatBrush;
        ApplicationDetailsBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Missing temperatures count as 0, so the thresholds use only the sensors that reported. The
    /// no-sensor message is reached only after both threshold checks fail and both values are null.
    /// For example, CPU null with GPU 85 gives DİKKAT, and CPU 70 with GPU null gives NORMAL.
    /// </summary>
    private static (string Text, Brush Brush) HeatEvaluation(ApplicationPerformanceSummary app)
    {
        var maxCpu = app.MaximumCpuTemperatureC ?? 0;
        var maxGpu = app.MaximumGpuTemperatureC ?? 0;

        if (maxCpu >= 90 || maxGpu >= 92)
            return ("KRİTİK — bakım ve soğutma kontrolü gerekir.", Brushes.OrangeRed);

        if (maxCpu >= 80 || maxGpu >= 82)
            return ("DİKKAT — sıcaklık yükselmiş.", Brushes.Gold);

        if (app.MaximumCpuTemperatureC is null && app.MaximumGpuTemperatureC is null)
            return ("Sıcaklık sensörü verisi bulunamadı.", Brushes.LightGray);

        return ("NORMAL — ölçülen sıcaklıklar güvenli aralıkta.", Brushes.LightGreen);
    }

    /// <summary>
    /// GPU is checked before CPU, so an average GPU of 75 with CPU at 90 reports graphics load.
    /// Missing averages count as 0, which gives light load when both are absent.
    /// </summary>
    private static string LoadEvaluation(ApplicationPerformanceSummary app)
    {
        var avgCpu = app.AverageSystemCpuPercent ?? 0;
        var avgGpu = app.AverageSystemGpuPercent ?? 0;

        if (avgGpu >= 70)
            return "Yüksek grafik yükü — oyun ekran kartını yoğun kullanmış.";

        if (avgCpu >= 70)
            return "Yüksek işlemci yükü — uygulama işlemciyi yoğun kullanmış.";

        if (avgGpu >= 35 || avgCpu >= 35)
            return "Orta seviye sistem yükü.";

        return "Hafif sistem yükü.";
    }

    /// <summary>
    /// Returns Veri yok only when both values are missing. If just one is missing, its line shows a
    /// dash.
    /// </summary>
    private static string AverageMaximum(double? average, double? maximum, string suffix)
    {
        if (average is null && maximum is null) return "Veri yok";
        return $"Ort. {(average is null ? "—" : $"{average.Value:0.0}{suffix}")}\n" +
               $"En yüksek {(maximum is null ? "—" : $"{maximum.Value:0.0}{suffix}")}";
    }

    /// <summary>
    /// Rounds to whole minutes: 3725 s gives 62 min, shown as 1 sa 2 dk. 29 s rounds to 0 min and
    /// falls back to 29 sn, and negative values clamp to 0 sn.
    /// </summary>
    private static string Duration(double seconds)
    {
        var minutes = Math.Max(0, (int)Math.Round(seconds / 60.0));
        var hours = minutes / 60;
        var remainMinutes = minutes % 60;
        if (hours > 0) return $"{hours} sa {remainMinutes} dk";
        if (remainMinutes > 0) return $"{remainMinutes} dk";
        return $"{Math.Max(0, (int)Math.Round(seconds))} sn";
    }

    private static string DateTimeText(DateTimeOffset? value) => value?.LocalDateTime.ToString("dd.MM.yyyy HH:mm") ?? "—";

    /// <summary>
    /// For example, 80 gives Dikkat, 61 gives Bakım önerilir, and 60 or below gives Kritik.
    /// </summary>
    private static string HealthLabel(int score) => score switch
    {
        >= 95 => "Mükemmel",
        >= 85 => "İyi",
        >= 75 => "Dikkat",
        >= 61 => "Bakım önerilir",
        _ => "Kritik"
    };

    /// <summary>
    /// Shows one decimal with the suffix appended directly, so callers include any leading space
    /// themselves, as with " sn".
    /// </summary>
    private static string Value(double? value, string suffix) => value is null ? "—" : $"{value.Value:0.0}{suffix}";
    private static string Date(DateTimeOffset? value) => value?.LocalDateTime.ToString("dd.MM.yyyy") ?? "Ayarlanmadı";

    /// <summary>
    /// Drops carriage returns and blank lines, trims each row and strips any leading bullets,
    /// dashes or spaces before adding a single bullet. So rows "- fan" and "•• paste" become "•
    /// fan" and "• paste".
    /// </summary>
    private static string FormatActions(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Henüz bakım işlemi girilmedi.";
        var rows = value.Replace("\r", string.Empty).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return string.Join(Environment.NewLine, rows.Select(x => "• " + x.TrimStart('•', '-', ' ')));
    }
}
