/*
 * Wraps async delegates as WPF commands and defines the add-in module and its ribbon buttons, all
 * of which act on the shared AddinRuntime.Current instance. The module calls Start on that runtime
 * when the host loads it and Stop when it unloads it. ParameterCommand hands the command parameter
 * to its delegate, while PaneCommand ignores it. Most buttons activate the dock pane with id
 * "ZallaNor_Pane", and Find returning null skips that step without error.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro;

internal sealed class ParameterCommand : ICommand
{
    private readonly Func<object?, Task> action;
    private readonly Func<object?, bool> canExecute;

    public ParameterCommand(Func<object?, Task> action, Func<object?, bool> canExecute)
    {
        this.action = action;
        this.canExecute = canExecute;
    }

    /// <summary>
    /// Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on its own input
    /// events, so nothing here raises this event directly.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute(parameter);

    /// <summary>
    /// Being async void, any exception from the action is rethrown on the caller's synchronization
    /// context rather than returned to the caller.
    /// </summary>
    public async void Execute(object? parameter) => await action(parameter);
}

internal sealed class PaneCommand : ICommand
{
    private readonly Func<Task> action;
    private readonly Func<bool> canExecute;

    public PaneCommand(Func<Task> action, Func<bool> canExecute)
    {
        this.action = action;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// The parameter is discarded, so the same canExecute delegate is used for any binding.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute();

    public async void Execute(object? parameter) => await action();
}

internal sealed class Module1 : Module
{
    protected override bool Initialize()
    {
        AddinRuntime.Current.Start();
        return true;
    }

    protected override bool CanUnload() => true;

    protected override void Uninitialize() => AddinRuntime.Current.Stop();
}

internal sealed class ShowZallaNorPaneButton : Button
{
    protected override void OnClick()
    {
        FrameworkApplication.DockPaneManager.Find("ZallaNor_Pane")?.Activate();
    }
}

internal sealed class ToggleMcpButton : Button
{
    protected override void OnClick()
    {
        AddinRuntime.Current.Start();
        FrameworkApplication.DockPaneManager.Find("ZallaNor_Pane")?.Activate();
    }
}

internal sealed class ConfigureClaudeButton : Button
{
    protected override async void OnClick()
    {
        try
        {
            // Start runs first so the runtime is started before the connect call, and the pane is
            // activated only if connecting succeeds; any exception becomes a message box titled
            // "Conectar Claude".
            AddinRuntime.Current.Start();
            await AddinRuntime.Current.ConnectClaudeAsync(true);
            FrameworkApplication.DockPaneManager.Find("ZallaNor_Pane")?.Activate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Conectar Claude");
        }
    }
}

internal sealed class CheckUpdatesButton : Button
{
    protected override async void OnClick()
    {
        // The pane is activated before the check, so it is already visible while the awaited check
        // runs.
        FrameworkApplication.DockPaneManager.Find("ZallaNor_Pane")?.Activate();
        await AddinRuntime.Current.Updates.CheckAsync(userInitiated: true);
    }
}
