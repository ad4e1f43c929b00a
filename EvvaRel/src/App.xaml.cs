/*
 * Starts the installer: a "/uninstall" first argument runs the uninstall prompts and exits without
 * opening a window. Any other arguments become launch options for the main window. Handlers
 * registered in the constructor catch errors from the UI thread, the app domain and unobserved
 * tasks, and each writes a crash log. UI-thread and startup errors also show a message with the
 * log path and shut down with exit code 1.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Text;
using System.IO;
using System;
using EvvaRel.Services;

namespace EvvaRel;

/// <summary>
/// App.xaml - Логика приложения.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The handlers are registered before OnStartup runs, so exceptions thrown while the main
    /// window is built still reach them.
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
            // Only the first argument is checked, case-insensitively; "/uninstall" in a later
            // position is ignored here and by ParseLaunchOptions.
            if (e.Args.Length > 0 && e.Args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
            {
                RunUninstall();
                // No window has been shown, so the default shutdown mode would never end the
                // process; Shutdown does it explicitly.
                Shutdown();
                return;
            }

            var mainWindow = new MainWindow(ParseLaunchOptions(e.Args));
            mainWindow.Show();
        }
        catch (Exception ex)
        {
            HandleFatalStartupException(ex, "startup");
        }
    }

    /// <summary>
    /// Unknown arguments are skipped, and "/manifest" consumes the next argument by advancing i.
    /// For example, ["/update","/manifest","x"] gives UpdateMode true and ManifestUrl "x". A
    /// trailing "/manifest" with no value is ignored.
    /// </summary>
    private static InstallerLaunchOptions ParseLaunchOptions(string[] args)
    {
        var options = new InstallerLaunchOptions();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg.Equals("/update", StringComparison.OrdinalIgnoreCase))
            {
                options.UpdateMode = true;
            }
            else if (arg.Equals("/manifest", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                options.ManifestUrl = args[++i];
            }
        }

        return options;
    }

    private void RunUninstall()
    {
        var service = new InstallationService();
        try
        {
            const string prompt =
                "Удалить все следы плагина из текущего профиля Windows?\n\n" +
                "Будут удалены settings.json, логи и кэш WebView2 (сессия сбросится).\n" +
                "Выберите «Нет», чтобы удалить только манифесты и файлы плагина.";

            var fullCleanup = MessageBox.Show(prompt, "Полное удаление ixnonex", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                              == MessageBoxResult.Yes;

            var result = service.Uninstall(fullCleanup);
            MessageBox.Show(result.Summary, "Деинсталляция", MessageBoxButton.OK,
                result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Во время удаления произошла ошибка:\n" + ex.Message, "Ошибка деинсталляции", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Marking the exception handled stops WPF from ending the process itself, so the handler can
    /// show its message and exit with code 1.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        HandleFatalStartupException(e.Exception, "dispatcher");
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            WriteCrashLog(ex, "appdomain");
        }
    }

    /// <summary>
    /// The exception is only marked observed and logged, and the app keeps running.
    /// </summary>
    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        e.SetObserved();
        WriteCrashLog(e.Exception, "task");
    }

    private static void HandleFatalStartupException(Exception ex, string stage)
    {
        var logPath = WriteCrashLog(ex, stage);
        var message = new StringBuilder()
            .AppendLine("Не удалось запустить установщик ixnonex.")
            .AppendLine()
            .AppendLine(ex.Message)
            .AppendLine()
            .Append("Подробности: ")
            .Append(logPath)
            .ToString();

        MessageBox.Show(message, "Ошибка запуска установщика", MessageBoxButton.OK, MessageBoxImage.Error);
        Current.Shutdown(1);
    }

    /// <summary>
    /// Returns the log file path. If any step fails, it returns an explanatory text instead, so
    /// callers always have something to display and logging never throws. File names use UTC time
    /// in yyyyMMdd-HHmmss form.
    /// </summary>
    private static string WriteCrashLog(Exception ex, string stage)
    {
        try
        {
            var directory = ResolveCrashLogDirectory();
            Directory.CreateDirectory(directory);
            var logPath = Path.Combine(directory, $"installer-crash-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.log");
            var logText = new StringBuilder()
                .AppendLine($"Fatal installer error. stage={stage}")
                .AppendLine($"TimestampUtc={DateTimeOffset.UtcNow:O}")
                .AppendLine($"ProcessPath={Environment.ProcessPath}")
                .AppendLine($"OS={Environment.OSVersion}")
                .AppendLine($".NET={Environment.Version}")
                .AppendLine()
                .AppendLine(ex.ToString())
                .ToString();
            File.WriteAllText(logPath, logText, Encoding.UTF8);
            return logPath;
        }
        catch (Exception logEx)
        {
            return "лог не удалось записать: " + logEx.Message;
        }
    }

    /// <summary>
    /// GetFolderPath can return an empty string, in which case the logs go under the temp folder
    /// instead.
    /// </summary>
    private static string ResolveCrashLogDirectory()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(local))
        {
            return Path.Combine(local, "Ixnonex", "Installer", "logs");
        }

        return Path.Combine(Path.GetTempPath(), "Ixnonex", "Installer", "logs");
    }
}
