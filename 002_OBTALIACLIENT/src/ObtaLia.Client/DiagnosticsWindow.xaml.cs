/*
 * Hosts a customer-facing diagnostics window that shows the device profile from the client
 * configuration and runs one of three engine diagnostics at a time. Each test button passes a
 * test-type key and its own progress text and result panel to a shared runner. The runner owns a
 * cancellation source that also acts as the busy flag, reports engine progress into the text, and
 * draws the returned score and metrics as cards. Closing the window cancels any test still
 * running.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ObtaLia.Shared;

namespace ObtaLia.Client
{
    public partial class DiagnosticsWindow : Window
    {
        /// <summary>
        /// Read only by RefreshProfile, so changes to it show only after that method is called
        /// again.
        /// </summary>
        private readonly ClientConfig _config;
        private readonly ClientEngine _engine;
        /// <summary>
        /// Non-null exactly while a test is running. RunTestAsync uses it as the single-test guard,
        /// and OnClosed uses it to cancel.
        /// </summary>
        private CancellationTokenSource? _activeTest;

        public DiagnosticsWindow(ClientConfig config, ClientEngine engine)
        {
            _config = config;
            _engine = engine;
            // Named controls are only created by InitializeComponent, so RefreshProfile must run
            // after it.
            InitializeComponent();
            RefreshProfile();
        }

        public void RefreshProfile()
        {
            // The location segment is added only when it has visible text, so an empty location
            // leaves no trailing separator.
            ProfileText.Text = string.IsNullOrWhiteSpace(_config.Location)
                ? _config.CustomerName + " • " + _config.DeviceName
                : _config.CustomerName + " • " + _config.DeviceName + " • " + _config.Location;
            // The same value, or the dash placeholder when it is blank, fills both the header and
            // the about section.
            var licenseNumber = string.IsNullOrWhiteSpace(_config.LicenseNumber) ? "-----" : _config.LicenseNumber;
            LicenseNumberHeaderText.Text = licenseNumber;
            AboutLicenseNumberText.Text  = licenseNumber;
            ContactPhoneText.Text = string.IsNullOrWhiteSpace(_config.ContactPhone)
                ? "0500 000 00 00"
                : _config.ContactPhone;
            CopyrightText.Text = _config.AboutCopyrightText;
        }

        private async void QuickTestButton_Click(object sender, RoutedEventArgs e)
            => await RunTestAsync("quick_pc", QuickTestButton, QuickProgressText, QuickResultPanel);

        private async void InternetTestButton_Click(object sender, RoutedEventArgs e)
            => await RunTestAsync("game_internet", InternetTestButton, InternetProgressText, InternetResultPanel);

        private async void AudioTestButton_Click(object sender, RoutedEventArgs e)
            => await RunTestAsync("audio_microphone", AudioTestButton, AudioProgressText, AudioResultPanel);

        private async Task RunTestAsync(string testType, System.Windows.Controls.Button button, System.Windows.Controls.TextBlock progressText, System.Windows.Controls.Panel resultPanel)
        {
            // Only a second click that slips in before the buttons are disabled reaches this
            // check. It shows a notice and leaves the running test untouched.
            if (_activeTest != null)
            {
                MessageBox.Show("Başka bir test devam ediyor. Önce mevcut testin tamamlanmasını bekleyin.", "MELNELIN Test Merkezi", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _activeTest = new CancellationTokenSource();
            // The current caption is kept so the finally block can restore it. If Content converts
            // to null, a fixed caption is used instead.
            var originalText = Convert.ToString(button.Content) ?? "TESTİ BAŞLAT";
            SetTestButtons(false);
            button.Content = "TEST DEVAM EDİYOR…";
            progressText.Text = "Test hazırlanıyor…";
            progressText.Foreground = new SolidColorBrush(Color.FromRgb(243, 179, 61));
            // Results from an earlier run of this test are cleared before the new run starts.
            resultPanel.Children.Clear();

            try
            {
                // Progress<T> captures the UI synchronization context here, so engine reports
                // update the TextBlock on the UI thread.
                var progress = new Progress<string>(message => progressText.Text = message);
                // The token lets OnClosed stop the engine call. Cancellation then arrives as
                // OperationCanceledException.
                var execution = await _engine.RunCustomerDiagnosticAsync(testType, progress, _activeTest.Token);
                RenderResult(resultPanel, execution.Result);
                // The completion time is converted from UTC to local time and formatted day-first,
                // for example 05.03.2024 14:07:09.
                progressText.Text = "Test tamamlandı: " + execution.Result.CompletedUtc.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss");
                progressText.Foreground = Brushes.LightGreen;
            }
            catch (OperationCanceledException)
            {
                progressText.Text = "Test iptal edildi.";
                progressText.Foreground = Brushes.Gold;
            }
            catch (Exception ex)
            {
                progressText.Text = "Test hatası: " + ex.Message;
                progressText.Foreground = Brushes.OrangeRed;
            }
            finally
            {
                // If the window closed mid-test, OnClosed has already disposed the source and set
                // it to null, so the null-conditional avoids a second dispose.
                _activeTest?.Dispose();
                _activeTest = null;
                button.Content = originalText;
                // Runs on every outcome, including cancellation and failure, so the buttons are
                // never left disabled.
                SetTestButtons(true);
            }
        }

        private void SetTestButtons(bool enabled)
        {
            QuickTestButton.IsEnabled = enabled;
            InternetTestButton.IsEnabled = enabled;
            AudioTestButton.IsEnabled = enabled;
        }

        private void WebsiteText_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // UseShellExecute is required for a URL to open in the default browser rather than
                // being run as an executable.
                Process.Start(new ProcessStartInfo("https://www.netcenter.example/") { UseShellExecute = true });
            }
            catch
            {
                // Any launch failure is caught here, and the address is shown instead so the user
                // can open it by hand.
                MessageBox.Show("Web sitesi varsayılan tarayıcıda açılamadı.\n\nhttps://www.netcenter.example/", "MELNELIN COMPUTER", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static void RenderResult(System.Windows.Controls.Panel panel, CustomerDiagnosticResult result)
        {
            // The score colours both the card border and the number. A score of 85 or more is
            // green, 70 to 84 is gold and anything lower is orange-red, so 78 shows gold.
            var scoreBrush = result.Score >= 85 ? Brushes.LightGreen : result.Score >= 70 ? Brushes.Gold : Brushes.OrangeRed;
            var summaryCard = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(Color.FromRgb(22, 37, 50)),
                BorderBrush = scoreBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            // Column 0 takes the remaining width for the title and summary. The auto column holds
            // the large score at the right.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            var left = new System.Windows.Controls.StackPanel();
            left.Children.Add(new System.Windows.Controls.TextBlock { Text = result.Title, FontWeight = FontWeights.Bold, FontSize = 17, Foreground = Brushes.White });
            left.Children.Add(new System.Windows.Controls.TextBlock { Text = result.Summary, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(175, 192, 207)), Margin = new Thickness(0, 5, 12, 0) });
            var score = new System.Windows.Controls.TextBlock { Text = result.Score.ToString(), FontSize = 34, FontWeight = FontWeights.Black, Foreground = scoreBrush, VerticalAlignment = VerticalAlignment.Top };
            System.Windows.Controls.Grid.SetColumn(score, 1);
            grid.Children.Add(left);
            grid.Children.Add(score);
            summaryCard.Child = grid;
            panel.Children.Add(summaryCard);

            // Each metric becomes its own card, added below the summary in the order the result
            // lists them.
            foreach (var metric in result.Metrics)
            {
                var border = new System.Windows.Controls.Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(17, 31, 42)),
                    BorderBrush = MetricBrush(metric.Status),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                var inner = new System.Windows.Controls.Grid();
                inner.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
                inner.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
                inner.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                inner.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                var label = new System.Windows.Controls.TextBlock { Text = metric.Label, Foreground = new SolidColorBrush(Color.FromRgb(145, 163, 181)), FontSize = 11 };
                // The value sits right-aligned in the auto column and wraps at 430 units so a long
                // value cannot push the label out.
                var value = new System.Windows.Controls.TextBlock { Text = metric.Value, Foreground = Brushes.White, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, MaxWidth = 430, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                System.Windows.Controls.Grid.SetColumn(value, 1);
                var msg = new System.Windows.Controls.TextBlock { Text = metric.Message, Foreground = new SolidColorBrush(Color.FromRgb(175, 192, 207)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
                System.Windows.Controls.Grid.SetRow(msg, 1);
                // The message spans both columns on the second row, under the label and value.
                System.Windows.Controls.Grid.SetColumnSpan(msg, 2);
                inner.Children.Add(label);
                inner.Children.Add(value);
                inner.Children.Add(msg);
                border.Child = inner;
                panel.Children.Add(border);
            }
        }

        private static Brush MetricBrush(string status)
        {
            // Matching is case-insensitive, so "good" and "Good" both map to green. Any status
            // other than GOOD, WARN or BAD gets the neutral border.
            return status.ToUpperInvariant() switch
            {
                "GOOD" => new SolidColorBrush(Color.FromRgb(57, 151, 94)),
                "WARN" => new SolidColorBrush(Color.FromRgb(210, 157, 43)),
                "BAD" => new SolidColorBrush(Color.FromRgb(205, 67, 67)),
                _ => new SolidColorBrush(Color.FromRgb(49, 73, 92))
            };
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling lets a pending RunTestAsync finish through its cancellation path instead
            // of updating a closed window with results.
            _activeTest?.Cancel();
            _activeTest?.Dispose();
            _activeTest = null;
            base.OnClosed(e);
        }
    }
}
