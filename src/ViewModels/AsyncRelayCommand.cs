/*
 * Wraps an async delegate as a WPF command that refuses to start again while a run is in progress.
 * The busy flag is set around each run, and CommandManager is asked to requery before and after,
 * so bound controls disable and then re-enable. Exceptions are logged by type and shown as a
 * warning box, with a call-history message for SQLite and EF update errors.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Garbenia.Services;

namespace Garbenia.ViewModels;

public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute != null ? _ => canExecute() : null)
    {
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter)
    {
        // A null canExecute means the command can run whenever it is idle.
        return !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);
    }

    public void Execute(object? parameter)
    {
        // Not awaited; failures of the delegate are handled inside ExecuteAsync.
        _ = ExecuteAsync(parameter);
    }

    private async Task ExecuteAsync(object? parameter)
    {
        // Guards direct Execute calls that bypass CanExecute.
        if (_isExecuting) return;

        _isExecuting = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter);
        }
        catch (Exception ex)
        {
            new LogService().Error($"Command failed: {ex.GetType().Name}");
            var database = ex is SqliteException or DbUpdateException;
            MessageBox.Show(
                database ? "Garbenia could not update call history. Check the data folder and available disk space." : "The action could not be completed.",
                "Garbenia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Cleared in finally, so a failed run does not leave the command disabled.
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
