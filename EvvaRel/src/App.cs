/*
 * Starts the installer UI and, when the first command-line argument is "/uninstall", runs only an
 * uninstall dialog instead of the main window. Global handlers for UI-thread, AppDomain and
 * unobserved task exceptions all write a crash log through WriteCrashLog. A UI-thread exception
 * also shows an error box with the log path and ends the app with exit code 1. The other two
 * handlers only record the failure.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using EvvaRel.Services;

namespace EvvaRel;

public partial class App : Application
{
    /// <summary>
    /// The handlers are attached in the constructor, so exceptions thrown during OnStartup or while
    /// building MainWindow already reach them.
    /// </summary>
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // Only the first argument is checked, case-insensitively. On a match the main window
            // is never created, and the process exits once the uninstall dialogs close.
            if (e.Args.Length > 0
                && e.Args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
            {
                RunUninstall();
                Shutdown();
                return;
            }
            new MainWindow().Show();
        }
        catch (Exception ex)
        {
            HandleFatalStartupException(ex, "startup");
        }
    }

    private void RunUninstall()
    {
        var service = new InstallationService();
        try
        {
            // Yes chooses full removal, including settings, logs and the cached browser session.
            // No removes only manifests and plugin files. Unlike the window's uninstall button,
            // this box has no Cancel choice.
            var result = MessageBox.Show(
                "Удалить все следы плагина из текущего профиля Windows?\n\n"
                + "Будут удалены settings.json, логи и кэш WebView2 (сессия сбросится).\n"
                + "Выберите «Нет», чтобы удалить только манифесты и файлы плагина.",
                "Полное удаление ixnonex",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            var full = result == MessageBoxResult.Yes;
            var uninstallResult = service.Uninstall(full);
            MessageBox.Show(
                uninstallResult.Summary,
                "Деинсталляция",
                MessageBoxButton.OK,
                uninstallResult.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Во время удаления произошла ошибка:\n" + ex.Message,
                "Ошибка деинсталляции",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OnDispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the dispatcher from tearing the process down. Every
        // later UI-thread exception, not only one at startup, then ends in the error box and exit
        // code 1.
        e.Handled = true;
        HandleFatalStartupException(e.Exception, "dispatcher");
    }

    /// <summary>
    /// This handler only logs, because the runtime still terminates the process after this event.
    /// Exception objects that are not Exception instances are ignored.
    /// </summary>
    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            WriteCrashLog(ex, "appdomain");
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // The fault is marked observed and logged, and the app keeps running.
        e.SetObserved();
        WriteCrashLog(e.Exception, "task");
    }

    private static void HandleFatalStartupException(Exception ex, string stage)
    {
        // The log is written first so the message can include its path, or the logging error text
        // when writing failed.
        var logPath = WriteCrashLog(ex, stage);
        var text = new StringBuilder()
            .AppendLine("Не удалось запустить установщик ixnonex.")
            .AppendLine()
            .AppendLine(ex.Message)
            .AppendLine()
            .Append("Подробности: ").Append(logPath)
            .ToString();
        MessageBox.Show(text, "Ошибка запуска установщика", MessageBoxButton.OK, MessageBoxImage.Error);
        Application.Current.Shutdown(1);
    }

    /// <summary>
    /// This method never throws, since any failure becomes the returned text. File names have
    /// one-second resolution, so two crashes in the same second share a name, and the later
    /// File.WriteAllText overwrites the earlier log.
    /// </summary>
    private static string WriteCrashLog(Exception ex, string stage)
    {
        try
        {
            var dir = ResolveCrashLogDirectory();
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"installer-crash-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.log");
            var text = new StringBuilder()
                .AppendLine($"Fatal installer error. stage={stage}")
                .AppendLine($"TimestampUtc={DateTimeOffset.UtcNow:O}")
                .AppendLine($"ProcessPath={Environment.ProcessPath}")
                .AppendLine($"OS={Environment.OSVersion}")
                .AppendLine($".NET={Environment.Version}")
                .AppendLine()
                .AppendLine(ex.ToString())
                .ToString();
            File.WriteAllText(path, text, Encoding.UTF8);
            return path;
        }
        catch (Exception logEx)
        {
            return "лог не удалось записать: " + logEx.Message;
        }
    }

    private static string ResolveCrashLogDirectory()
    {
        // When the per-user local application data path is empty or blank, the logs go to the temp
        // folder instead.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(local))
        {
            return Path.Combine(local, "Ixnonex", "Installer", "logs");
        }

        return Path.Combine(Path.GetTempPath(), "Ixnonex", "Installer", "logs");
    }
}
