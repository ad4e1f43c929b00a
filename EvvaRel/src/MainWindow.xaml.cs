/*
 * Drives a three-step wizard (settings, progress, finish) over one InstallationService instance.
 * The constructor fills the server address and builds one checkbox per payload year, and every
 * address edit or checkbox toggle re-checks whether the main button may be pressed. Pressing it
 * runs the service's Install on a worker thread, while the service's log messages are marshalled
 * onto the UI thread into the log box and the status line. The outcome picks the success or the
 * error layout. _step decides what the main button does, and only GoToStep changes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EvvaRel.Services;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace EvvaRel;

public partial class MainWindow : Window
{
    /// <summary>
    /// These match the fill and text colours in the XAML, so indicators restyled in code look the
    /// same as the initial markup.
    /// </summary>
    private static readonly SolidColorBrush ActiveDot = new(Color.FromRgb(0x25, 0x63, 0xEB));
    private static readonly SolidColorBrush IdleDot = new(Color.FromRgb(0x47, 0x55, 0x69));
    private static readonly SolidColorBrush ActiveText = Brushes.White;
    private static readonly SolidColorBrush IdleText = new(Color.FromRgb(0x94, 0xA3, 0xB8));

    private readonly InstallerLaunchOptions _launchOptions;
    private readonly InstallationService _service = new();
    private readonly List<CheckBox> _versionChecks = new();
    /// <summary>
    /// Starts at Settings to match the XAML, where only GridSettings is visible at first.
    /// </summary>
    private Step _step = Step.Settings;

    public MainWindow() : this(new InstallerLaunchOptions())
    {
    }

    public MainWindow(InstallerLaunchOptions launchOptions)
    {
        _launchOptions = launchOptions;
        InitializeComponent();
        // This must follow InitializeComponent, because AppendLog writes to controls created
        // there.
        _service.LogMessage += AppendLog;

        ApplyLaunchModeText();
        BaseUrlTextBox.Text = _service.GetConfiguredBaseUrl();
        // The checklist is built before UpdateNextEnabled, so SelectedYears sees the checkboxes;
        // with none checked the button stays disabled.
        BuildVersionChecklist();
        UpdateNextEnabled();
    }

    private void BuildVersionChecklist()
    {
        var payloadYears = _service.GetPayloadYears();
        // In update mode "detected" means the plugin is already installed; otherwise it means a
        // Revit install was found. If nothing is detected, every payload year starts checked;
        // otherwise only detected years are checked. For example, payload 2023, 2024 and 2025 with
        // 2024 detected leaves only 2024 checked and labelled.
        var detected = _launchOptions.UpdateMode
            ? new HashSet<string>(_service.DetectInstalledPluginYears())
            : new HashSet<string>(_service.DetectRevitYears());

        // An empty payload shows an error line and no checkboxes, so SelectedYears stays empty and
        // the button can never be enabled.
        if (payloadYears.Count == 0)
        {
            RevitVersionsPanel.Children.Add(new TextBlock
            {
                Text = "В установщике нет версий плагина (payload пуст). Пересоберите: make revit-installer.",
                Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        foreach (var year in payloadYears)
        {
            var check = new CheckBox
            {
                Content = $"Revit {year}" + (detected.Contains(year) ? "  (обнаружен)" : string.Empty),
                Tag = year,
                Margin = new Thickness(0, 4, 0, 4),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 13,
                IsChecked = detected.Count == 0 || detected.Contains(year)
            };
            check.Checked += (_, _) => UpdateNextEnabled();
            check.Unchecked += (_, _) => UpdateNextEnabled();
            _versionChecks.Add(check);
            RevitVersionsPanel.Children.Add(check);
        }
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true treats null as unchecked.
    /// </summary>
    private List<string> SelectedYears() =>
        _versionChecks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();

    private void UpdateNextEnabled()
    {
        // Only the settings step recomputes the button state, so the state GoToStep sets on the
        // other steps is not overwritten.
        if (_step == Step.Settings)
        {
            // The normalized URL is discarded here; only validity and the error text drive the UI,
            // and Install later receives the text box contents as typed.
            var urlOk = InstallationService.TryNormalizeBaseUrl(BaseUrlTextBox.Text, out _, out var urlError);
            BaseUrlErrorText.Text = urlOk ? string.Empty : urlError;
            BaseUrlErrorText.Visibility = urlOk ? Visibility.Collapsed : Visibility.Visible;

            BtnNext.IsEnabled = SelectedYears().Count > 0 && urlOk;
        }
    }

    private void BaseUrlTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateNextEnabled();
    }

    /// <summary>
    /// While on the progress step this button is disabled, so only the settings and finish steps
    /// need handling. Exceptions from the install are caught inside RunInstallAsync.
    /// </summary>
    private async void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        if (_step == Step.Settings)
        {
            await RunInstallAsync();
        }
        else if (_step == Step.Finish)
        {
            Close();
        }
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        GoToStep(Step.Settings);
    }

    private void BtnUninstall_Click(object sender, RoutedEventArgs e)
    {
        var choice = MessageBox.Show(
            "Удалить также settings.json, логи и кэш WebView2 (сессия сбросится)?\n«Нет» — удалить только манифесты и файлы плагина.",
            "Удаление ixnonex",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        // Yes requests full cleanup and No removes only manifests and plugin files.
        if (choice == MessageBoxResult.Cancel) return;

        try
        {
            var result = _service.Uninstall(choice == MessageBoxResult.Yes);
            MessageBox.Show(result.Summary, "Деинсталляция", MessageBoxButton.OK,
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
        // The years, and below them the address, are read on the UI thread before Task.Run,
        // because the worker must not touch WPF controls.
        var years = SelectedYears();
        GoToStep(Step.Progress);
        InstallationProgressBar.IsIndeterminate = true;
        StatusMessageText.Text = _launchOptions.UpdateMode ? "Обновление…" : "Установка…";

        var ok = false;
        string? error = null;
        try
        {
            var baseUrl = BaseUrlTextBox.Text;
            // Install runs off the UI thread so the window stays responsive; its log events arrive
            // on the worker thread and AppendLog marshals them back.
            await Task.Run(() => _service.Install(years, baseUrl, _launchOptions.ModeLabel));
            ok = true;
        }
        catch (Exception ex)
        {
            // Any exception ends the run as a failure, and its message goes to both the log and
            // the finish screen.
            error = ex.Message;
            AppendLog("[ERROR] " + ex.Message);
        }

        InstallationProgressBar.IsIndeterminate = false;
        // The bar is filled on failure too; here it only signals that the run has ended.
        InstallationProgressBar.Value = 100;
        ShowFinish(ok, error);
    }

    private void ShowFinish(bool success, string? error)
    {
        // The layouts are set first, because GoToStep shows Back only when the error layout is
        // visible.
        SuccessLayout.Visibility = success ? Visibility.Visible : Visibility.Collapsed;
        ErrorLayout.Visibility = success ? Visibility.Collapsed : Visibility.Visible;
        GoToStep(Step.Finish);

        if (!success)
        {
            // A null error falls back to a generic message.
            ErrorMessageText.Text = error ?? "Неизвестная ошибка.";
        }
    }

    private void ApplyLaunchModeText()
    {
        var info = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Shows the informational version, or "0.0.0-dev" when the attribute is missing or blank.
        // In install mode the XAML texts are kept as they are.
        VersionText.Text = "v" + (string.IsNullOrWhiteSpace(info) ? "0.0.0-dev" : info);
        if (!_launchOptions.UpdateMode)
        {
            return;
        }

        Title = "ixnonex Revit Update";
        ModeSubtitleText.Text = "Revit Add-in Update";
        SettingsTitleText.Text = "Обновление Revit-плагина";
        SettingsDescriptionText.Text =
            "Проверьте адрес сервера ixnonex и версии Revit для обновления. Перед установкой нужно закрыть Revit.";
        ProgressTitleText.Text = "Обновление плагина…";
        SuccessTitleText.Text = "Обновление завершено!";
        SuccessDescriptionText.Text = "Откройте Revit и продолжайте работу во вкладке «ixnonex».";
        BtnNext.Content = "Обновить";
        if (!string.IsNullOrWhiteSpace(_launchOptions.ManifestUrl))
        {
            // Only the presence of a manifest URL is logged, never its value.
            AppendLog("[INFO] Update mode started; manifestUrlPresent=True.");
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
                // The label is restored here because the finish step replaces it with the close
                // label.
                BtnNext.Content = _launchOptions.UpdateMode ? "Обновить" : "Установить";
                BtnCancel.Visibility = Visibility.Visible;
                BtnCancel.IsEnabled = true;
                UpdateNextEnabled();
                break;
            case Step.Progress:
                BtnBack.Visibility = Visibility.Collapsed;
                BtnUninstall.Visibility = Visibility.Collapsed;
                // This stops a second install from being started, and Cancel from being pressed,
                // while the worker runs.
                BtnNext.IsEnabled = false;
                BtnCancel.IsEnabled = false;
                break;
            case Step.Finish:
                BtnUninstall.Visibility = Visibility.Collapsed;
                BtnCancel.Visibility = Visibility.Collapsed;
                BtnNext.IsEnabled = true;
                BtnNext.Content = "Закрыть";
                BtnBack.Visibility = ErrorLayout.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                break;
        }
    }

    private static void SetIndicator(System.Windows.Shapes.Ellipse dot, System.Windows.Controls.TextBlock text, bool active)
    {
        dot.Fill = active ? ActiveDot : IdleDot;
        text.Foreground = active ? ActiveText : IdleText;
        text.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private void AppendLog(string message)
    {
        // Dispatcher.Invoke blocks the worker until the UI has updated, so messages appear in
        // order. Called from the UI thread, it runs directly.
        Dispatcher.Invoke(() =>
        {
            InstallLogBox.AppendText(message + Environment.NewLine);
            InstallLogBox.ScrollToEnd();
            // The status line always shows the latest message, and the XAML trims it with an
            // ellipsis.
            StatusMessageText.Text = message;
        });
    }

    private enum Step
    {
        Settings,
        Progress,
        Finish
    }
}
