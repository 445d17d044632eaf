/*
 * Binds a target-list editor, a connection status and a log view to ApplicationCoordinator and
 * FileLogger. Commands move Status through Connecting, Connected, Disconnecting, Disconnected and
 * Error, and every Status change re-evaluates which commands may run. A two-second timer reloads
 * saved targets, refreshes the editor only when it holds no unsaved edits, drops to Disconnected
 * when the coordinator no longer reports auto-start, and reapplies protection while connected.
 * Construction loads targets and logs, then turns on after a short delay when targets exist and
 * auto-start is reported.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using PrivateAccess.Windows.Models;
using PrivateAccess.Windows.Services;

namespace PrivateAccess.Windows.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    private readonly ApplicationCoordinator _coordinator;
    private readonly FileLogger _logger;
    private readonly DispatcherTimer _targetRefreshTimer;
    private string _allowedTargetInput = string.Empty;
    /// <summary>
    /// Text last read from storage; RefreshTargetsAsync compares the editor against it to tell
    /// unsaved user edits from untouched content.
    /// </summary>
    private string _loadedTargetInput = string.Empty;
    private string _validationMessage = string.Empty;
    private string _errorMessage = string.Empty;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private string _logs = string.Empty;

    public MainViewModel(ApplicationCoordinator coordinator, FileLogger logger)
    {
        _coordinator = coordinator;
        _logger = logger;
        // Each logged entry replaces the whole Logs text with the logger's recent entries rather
        // than appending.
        _logger.EntryWritten += _ => Logs = _logger.GetRecentEntries();

        // Turn on is allowed in any status except Connecting and Connected; turn off only in
        // Connected or Error.
        TurnOnCommand = new AsyncRelayCommand(TurnOnAsync, () => Status is not ConnectionStatus.Connecting and not ConnectionStatus.Connected);
        TurnOffCommand = new AsyncRelayCommand(TurnOffAsync, () => Status is ConnectionStatus.Connected or ConnectionStatus.Error);
        SaveTargetCommand = new AsyncRelayCommand(SaveTargetAsync);
        OpenTargetCommand = new AsyncRelayCommand(OpenTargetAsync);
        EditTargetCommand = new AsyncRelayCommand(() => Task.CompletedTask);
        // Recover reuses TurnOffAsync with no CanExecute predicate, so unlike TurnOffCommand it
        // can run in any status.
        RecoverCommand = new AsyncRelayCommand(TurnOffAsync);
        _targetRefreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _targetRefreshTimer.Tick += async (_, _) =>
        {
            // The timer is stopped while the refresh awaits so ticks cannot overlap, and the
            // finally block restarts it so a failed refresh does not end polling.
            _targetRefreshTimer.Stop();
            try
            {
                await RefreshTargetsAsync();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.ToString());
                ErrorMessage = ex.Message;
            }
            finally
            {
                _targetRefreshTimer.Start();
            }
        };
        _targetRefreshTimer.Start();
        _ = InitializeAndAutoStartAsync();
    }

    public string AllowedTargetInput
    {
        get => _allowedTargetInput;
        set
        {
            SetProperty(ref _allowedTargetInput, value);
            // CurrentTargetDisplay is computed from this text, so it is notified explicitly.
            RaisePropertyChanged(nameof(CurrentTargetDisplay));
        }
    }

    public string ValidationMessage
    {
        get => _validationMessage;
        set => SetProperty(ref _validationMessage, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public ConnectionStatus Status
    {
        get => _status;
        set
        {
            SetProperty(ref _status, value);
            TurnOnCommand.RaiseCanExecuteChanged();
            TurnOffCommand.RaiseCanExecuteChanged();
            RecoverCommand.RaiseCanExecuteChanged();
        }
    }

    public string CurrentTargetDisplay
    {
        get
        {
            // Counts non-empty trimmed lines: "a\r\n\r\n b " gives 2, shown as "Allowed Targets:
            // 2".
            var count = GetTargetLines().Count();
            return count == 0 ? "No targets saved." : $"Allowed Targets: {count}";
        }
    }

    public string Logs
    {
        get => _logs;
        set => SetProperty(ref _logs, value);
    }

    public AsyncRelayCommand TurnOnCommand { get; }
    public AsyncRelayCommand TurnOffCommand { get; }
    public AsyncRelayCommand SaveTargetCommand { get; }
    public AsyncRelayCommand OpenTargetCommand { get; }
    public AsyncRelayCommand EditTargetCommand { get; }
    public AsyncRelayCommand RecoverCommand { get; }
    public Task TurnOnFromTrayAsync() => TurnOnAsync();
    public Task TurnOffFromTrayAsync() => TurnOffAsync();

    private async Task InitializeAndAutoStartAsync()
    {
        await InitializeAsync();
        if (GetTargetLines().Any() && await _coordinator.ShouldAutoStartAsync())
        {
            // The delay runs off the UI thread, then TurnOnAsync is marshalled back to the
            // dispatcher because it sets bound properties.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () => await TurnOnAsync());
            });
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            await RefreshTargetsAsync();
            Logs = _logger.GetRecentEntries();
        }
        catch (Exception ex)
        {
            _logger.Error(ex.ToString());
            ErrorMessage = ex.Message;
            Status = ConnectionStatus.Error;
        }
    }

    private async Task RefreshTargetsAsync()
    {
        var targets = await _coordinator.LoadTargetsAsync(true);
        var latest = targets.Count > 0
            ? string.Join(Environment.NewLine, targets.Select(target => target.OriginalValue))
            : string.Empty;
        // The editor is replaced only when the user has not changed it since the last load and
        // storage now differs. Example: loaded "a", editor "a", storage becomes "c", so the editor
        // shows "c"; if the user had typed "a\nb", the editor is left alone.
        if (AllowedTargetInput.Equals(_loadedTargetInput, StringComparison.Ordinal) &&
            !AllowedTargetInput.Equals(latest, StringComparison.Ordinal))
        {
            AllowedTargetInput = latest;
            RaisePropertyChanged(nameof(CurrentTargetDisplay));
        }

        // The baseline always advances to the stored text, so later edits are judged against the
        // newest load.
        _loadedTargetInput = latest;

        // When the coordinator reports auto-start off, a Connected or Connecting view drops to
        // Disconnected without calling TurnOffAsync.
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Connecting &&
            !await _coordinator.ShouldAutoStartAsync())
        {
            Status = ConnectionStatus.Disconnected;
            return;
        }

        if (Status == ConnectionStatus.Connected)
        {
            await _coordinator.EnforceProtectionIfEnabledAsync();
        }
    }

    private async Task SaveTargetAsync()
    {
        try
        {
            ValidationMessage = string.Empty;
            ErrorMessage = string.Empty;
            var parsed = _coordinator.ValidateTargets(AllowedTargetInput);
            // The normalized values from ValidateTargets are saved and then written back to the
            // editor, so it shows exactly what was stored; validation errors go to
            // ValidationMessage, not ErrorMessage.
            await _coordinator.SaveTargetAsync(string.Join(Environment.NewLine, parsed.Select(target => target.OriginalValue)));
            AllowedTargetInput = string.Join(Environment.NewLine, parsed.Select(target => target.OriginalValue));
            ValidationMessage = $"Saved {parsed.Count} allowed target(s).";
            RaisePropertyChanged(nameof(CurrentTargetDisplay));
        }
        catch (Exception ex)
        {
            ValidationMessage = ex.Message;
        }
    }

    private async Task TurnOnAsync()
    {
        try
        {
            Status = ConnectionStatus.Connecting;
            ErrorMessage = string.Empty;
            // An empty editor skips validating and saving, so turning on uses whatever targets are
            // already stored.
            if (!string.IsNullOrWhiteSpace(AllowedTargetInput))
            {
                var parsed = _coordinator.ValidateTargets(AllowedTargetInput);
                await _coordinator.SaveTargetAsync(string.Join(Environment.NewLine, parsed.Select(target => target.OriginalValue)));
                AllowedTargetInput = string.Join(Environment.NewLine, parsed.Select(target => target.OriginalValue));
            }

            await _coordinator.TurnOnAsync();
            Status = ConnectionStatus.Connected;
        }
        catch (Exception ex)
        {
            _logger.Error(ex.ToString());
            ErrorMessage = ex.Message;
            Status = ConnectionStatus.Error;
        }
    }

    private async Task TurnOffAsync()
    {
        try
        {
            Status = ConnectionStatus.Disconnecting;
            await _coordinator.TurnOffAsync();
            Status = ConnectionStatus.Disconnected;
        }
        catch (Exception ex)
        {
            _logger.Error(ex.ToString());
            ErrorMessage = ex.Message;
            Status = ConnectionStatus.Error;
        }
    }

    private Task OpenTargetAsync()
    {
        if (string.IsNullOrWhiteSpace(AllowedTargetInput))
        {
            System.Windows.MessageBox.Show("Save an allowed target first.");
            return Task.CompletedTask;
        }

        // The whitespace check above guarantees at least one non-empty line, so First does not
        // throw; shell execution hands the text to its default handler.
        var url = GetTargetLines().First();
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.Error(ex.ToString());
            ErrorMessage = ex.Message;
        }

        return Task.CompletedTask;
    }

    private IEnumerable<string> GetTargetLines()
    {
        // Splitting on both CR and LF with empty entries removed handles CRLF, LF and blank lines
        // alike.
        return AllowedTargetInput
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private void RaisePropertyChanged(string propertyName) => OnPropertyChanged(propertyName);
}
