/*
 * Shared MVVM plumbing: ViewModelBase raises PropertyChanged for setters that go through SetField
 * and sends work to the WPF dispatcher, while RelayCommand wraps delegates as an ICommand whose
 * enabled state WPF asks for again through CommandManager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace Garbenia.ViewModels;

/// <summary>Base class for all ViewModels with INotifyPropertyChanged support.</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false and raise nothing, so setting a property to its current value
        // causes no UI refresh.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected static void RunOnUI(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // On the UI thread the action runs at once; otherwise it is queued on the dispatcher. With
        // no Application, the action is dropped.
        if (dispatcher?.CheckAccess() == true) action();
        else dispatcher?.BeginInvoke(action);
    }
}

/// <summary>Simple relay command for MVVM bindings.</summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    /// <summary>Routed through WPF's command manager.</summary>
    public event EventHandler? CanExecuteChanged
    {
        // WPF asks CanExecute again whenever CommandManager suggests it, for example after input
        // or focus changes, so these commands never raise the event themselves.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Adapts parameterless delegates by ignoring the command parameter.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute())
    {
    }

    /// <summary>
    /// With no predicate, the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
