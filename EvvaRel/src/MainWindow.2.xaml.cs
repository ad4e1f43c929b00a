/*
 * Runs a three-step install wizard (settings, progress, finish) on top of InstallationService. The
 * constructor loads the configured base URL and builds one checkbox per payload year, preselecting
 * the years the service detects. The install button is enabled only while at least one year is
 * checked and the URL passes TryNormalizeBaseUrl. Install runs on a pool thread through Task.Run,
 * and the service's LogMessage events are marshalled back through the Dispatcher. GoToStep sets
 * the shared _step field together with panel, indicator and button states, and UpdateNextEnabled
 * and BtnNext_Click read that field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EvvaRel.Services;

namespace EvvaRel;

public partial class MainWindow : Window
{
    /// <summary>
    /// These are the step indicator colours: the active step gets a blue dot and white semibold
    /// text, and the others are grey.
    /// </summary>
    private static readonly SolidColorBrush ActiveDot =
        new(Color.FromRgb(0x25, 0x63, 0xEB));

    private static readonly SolidColorBrush IdleDot =
        new(Color.FromRgb(0x47, 0x55, 0x69));

    private static readonly SolidColorBrush ActiveText = Brushes.White;

    private static readonly SolidColorBrush IdleText =
        new(Color.FromRgb(0x94, 0xA3, 0xB8));

    /// <summary>
    /// A single service instance serves the whole window. Its LogMessage handler is attached in the
    /// constructor and is not detached.
    /// </summary>
    private readonly InstallationService _service = new();
    /// <summary>
    /// The checkboxes are kept in payload order. Each Tag holds its year string, which
    /// SelectedYears casts back.
    /// </summary>
    private readonly List<CheckBox> _versionChecks = new();
    /// <summary>
    /// The field starts at Settings without a call to GoToStep, so the initial panel and button
    /// layout comes from the XAML.
    /// </summary>
    private Step _step = Step.Settings;

    public MainWindow()
    {
        InitializeComponent();
        _service.LogMessage += AppendLog;
        BaseUrlTextBox.Text = _service.GetConfiguredBaseUrl();
        BuildVersionChecklist();
        UpdateNextEnabled();
    }

    private void BuildVersionChecklist()
    {
        var payload = _service.GetPayloadYears();
        var detected = new HashSet<string>(_service.DetectRevitYears());
        // With an empty payload the panel shows only a red warning and no checkboxes exist, so
        // SelectedYears stays empty and Next stays disabled.
        if (payload.Count == 0)
        {
            RevitVersionsPanel.Children.Add(new TextBlock
            {
                Text = "В установщике нет версий плагина (payload пуст). Пересоберите: make revit-installer.",
                Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        foreach (var year in payload)
        {
            // Preselection example: for payload {2023, 2024} with detected {2024}, only 2024 is
            // checked. If nothing is detected, both are checked.
            var check = new CheckBox
            {
                Content = $"Revit {year}" + (detected.Contains(year) ? "  (обнаружен)" : string.Empty),
                Tag = year,
                Margin = new Thickness(0, 4, 0, 4),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                IsChecked = detected.Count == 0 || detected.Contains(year)
            };
            // Both events re-evaluate the button, because unchecking the last box must disable
            // Next.
            check.Checked += (_, _) => UpdateNextEnabled();
            check.Unchecked += (_, _) => UpdateNextEnabled();
            _versionChecks.Add(check);
            RevitVersionsPanel.Children.Add(check);
        }
    }

    private List<string> SelectedYears()
    {
        // IsChecked is a bool?, so comparing it with true excludes both unchecked and
        // indeterminate boxes.
        return _versionChecks
            .Where(c => c.IsChecked == true)
            .Select(c => (string)c.Tag!)
            .ToList();
    }

    private void UpdateNextEnabled()
    {
        // Outside the settings step, GoToStep manages the buttons. Without this guard, a text or
        // checkbox change during installation could re-enable Next.
        if (_step != Step.Settings)
        {
            return;
        }
        // Only the validity and the error text are used here. The normalized URL is discarded, and
        // the raw text box value is what gets passed to Install.
        var urlValid = InstallationService.TryNormalizeBaseUrl(BaseUrlTextBox.Text, out _, out var error);
        BaseUrlErrorText.Text = urlValid ? string.Empty : error;
        BaseUrlErrorText.Visibility = urlValid ? Visibility.Collapsed : Visibility.Visible;
        BtnNext.IsEnabled = SelectedYears().Count > 0 && urlValid;
    }

    private void BaseUrlTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateNextEnabled();
    }

    private async void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        if (_step == Step.Settings)
        {
            await RunInstallAsync();
            return;
        }
        // On the finish step Next acts as Close. During Progress the button is disabled, so a
        // click does nothing.
        if (_step == Step.Finish)
        {
            Close();
        }
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        // Back is visible only after a failure. Returning keeps the checked years and the URL, and
        // GoToStep re-checks whether Next may be enabled.
        GoToStep(Step.Settings);
    }

    private void BtnUninstall_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            "Удалить также settings.json, логи и кэш WebView2 (сессия сбросится)?\n«Нет» — удалить только манифесты и файлы плагина.",
            "Удаление ixnonex",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);
        // Cancel aborts. Yes means full removal and No means partial removal.
        if (confirm == MessageBoxResult.Cancel)
        {
            return;
        }

        var full = confirm == MessageBoxResult.Yes;
        try
        {
            // Uninstall runs synchronously on the UI thread, so the window does not respond until
            // it returns. A thrown exception is shown as an error box, while a failed result is
            // shown as a warning.
            var result = _service.Uninstall(full);
            MessageBox.Show(
                result.Summary,
                "Деинсталляция",
                MessageBoxButton.OK,
                result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ошибка удаления", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async Task RunInstallAsync()
    {
        // The years and the URL are read on the UI thread before Task.Run, because WPF controls
        // cannot be accessed from a pool thread.
        var years = SelectedYears();
        GoToStep(Step.Progress);
        InstallationProgressBar.IsIndeterminate = true;
        StatusMessageText.Text = "Установка…";

        var ok = false;
        string? error = null;
        try
        {
            var baseUrl = BaseUrlTextBox.Text;
            // Exceptions thrown inside Install surface at this await and are caught below.
            await Task.Run(() => _service.Install(years, baseUrl));
            ok = true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppendLog("[ERROR] " + ex.Message);
        }

        // The bar is set to full whether or not the install succeeded. The finish layout shows
        // which outcome occurred.
        InstallationProgressBar.IsIndeterminate = false;
        InstallationProgressBar.Value = 100;
        ShowFinish(ok, error);
    }

    private void ShowFinish(bool success, string? error)
    {
        SuccessLayout.Visibility = success ? Visibility.Visible : Visibility.Collapsed;
        ErrorLayout.Visibility = success ? Visibility.Collapsed : Visibility.Visible;
        // After the layouts, because GoToStep shows Back only when the error layout is visible.
        GoToStep(Step.Finish);
        if (!success)
        {
            ErrorMessageText.Text = error ?? "Неизвестная ошибка.";
        }
    }

    private void GoToStep(Step step)
    {
        _step = step;
        GridSettings.Visibility = step == Step.Settings ? Visibility.Visible : Visibility.Collapsed;
        GridProgress.Visibility = step == Step.Progress ? Visibility.Visible : Visibility.Collapsed;
        GridFinish.Visibility = step == Step.Finish ? Visibility.Visible : Visibility.Collapsed;

        SetIndicator(DotSettings, TextSettings, step == Step.Settings);
        SetIndicator(DotProgress, TextProgress, step == Step.Progress);
        SetIndicator(DotFinish, TextFinish, step == Step.Finish);

        switch (step)
        {
            case Step.Settings:
                BtnBack.Visibility = Visibility.Collapsed;
                BtnUninstall.Visibility = Visibility.Visible;
                BtnNext.Visibility = Visibility.Visible;
                BtnNext.Content = "Установить";
                BtnCancel.Visibility = Visibility.Visible;
                BtnCancel.IsEnabled = true;
                UpdateNextEnabled();
                break;
            // Only the enabled state of Next and Cancel changes here. Their visibility stays as
            // the settings step left it, which the finish step relies on for Next.
            case Step.Progress:
                BtnBack.Visibility = Visibility.Collapsed;
                BtnUninstall.Visibility = Visibility.Collapsed;
                BtnNext.IsEnabled = false;
                BtnCancel.IsEnabled = false;
                break;
            case Step.Finish:
                BtnUninstall.Visibility = Visibility.Collapsed;
                BtnCancel.Visibility = Visibility.Collapsed;
                BtnNext.IsEnabled = true;
                BtnNext.Content = "Закрыть";
                // Back shows only when the error layout is visible, which ShowFinish sets before
                // calling GoToStep.
                BtnBack.Visibility = ErrorLayout.Visibility == Visibility.Visible
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                break;
        }
    }

    private static void SetIndicator(Ellipse dot, TextBlock text, bool active)
    {
        dot.Fill = active ? ActiveDot : IdleDot;
        text.Foreground = active ? ActiveText : IdleText;
        text.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private void AppendLog(string message)
    {
        // Invoke is synchronous, so a worker thread waits until the line is appended. The status
        // text always mirrors the latest message, which gives the progress step a live last line.
        Dispatcher.Invoke(() =>
        {
            InstallLogBox.AppendText(message + Environment.NewLine);
            InstallLogBox.ScrollToEnd();
            StatusMessageText.Text = message;
        });
    }

    /// <summary>
    /// The member order matches the order of the wizard steps.
    /// </summary>
    private enum Step
    {
        Settings,
        Progress,
        Finish
    }
}
