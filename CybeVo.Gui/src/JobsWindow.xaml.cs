using System;
using System.Windows;
using CybeVo.App;
using CybeVo.Infrastructure.Scheduling;

namespace CybeVo.Gui;

/// <summary>
/// Create and remove backup jobs. Deliberately sits alongside the quick "Back up now" path rather
/// than replacing it: that flow stays dependency-light for the one-off case, while this window builds
/// the persisted jobs the scheduler runs.
/// </summary>
public partial class JobsWindow : Window
{
    private readonly JobsViewModel _viewModel;

    public JobsWindow()
    {
        var store = new JobStore(JobsViewModel.DefaultJobsPath());
        var notifier = ((App?)Application.Current)?.CreateTrayNotifier(); // pops a balloon when a scheduled run fails
        // The view model and scheduler share one JobStore instance.
        _viewModel = new JobsViewModel(store, new BackupScheduler(store, null, null, notifier, null, null));
        InitializeComponent();
        AppIcons.Apply(this, ThemeAppearance.CurrentIsLight);
        DataContext = _viewModel;

        Loaded += (_, _) => ApplyActionLayout();
        SizeChanged += (_, _) => ApplyActionLayout(); // reflow the actions for available space
        VisionSettings.Changed += OnVisionChanged;
        // VisionSettings.Changed is reached through the type, not this window, so without this
        // unsubscribe it would keep the closed window reachable and keep re-laying it out.
        Closed += (_, _) => VisionSettings.Changed -= OnVisionChanged;
    }

    /// <summary>Re-lay out when the accessibility vision mode changes.</summary>
    private void OnVisionChanged(object? sender, EventArgs e) => ApplyActionLayout();

    /// <summary>
    /// Move the action buttons under the facts once the window is too narrow for them to sit beside
    /// them, and stack them on screen-reader-only vision so **Run** is read before **Remove**. Uses
    /// Visual States rather than a converter: a converter's output is only re-read when bindings
    /// refresh, so it could not move the panel at runtime.
    /// </summary>
    private void ApplyActionLayout()
    {
        // An 800-wide window gives 760. Before the first layout pass ActualWidth is 0, and Max
        // keeps that at 0 rather than -40.
        double contentWidth = Math.Max(0, ActualWidth - 40); // leave room for the window's inner padding
        var mode = ActionLayout.ModeName(ActionsPanel, contentWidth, VisionSettings.Vision);
        // The layout states live on the LayoutRoot grid rather than a control template, hence
        // GoToElementState; skipping transitions makes resize reflows switch at once.
        VisualStateManager.GoToElementState(LayoutRoot, mode, useTransitions: false);
    }

    /// <summary>Choose the source folder to back up with the standard folder dialog.</summary>
    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        // Start the picker at the current source.
        var picked = FolderDialogs.Pick(this, "Select the folder to back up", _viewModel.NewSource);
        // A null result leaves the existing path unchanged.
        if (picked is not null)
            _viewModel.NewSource = picked;
    }

    /// <summary>Choose the backup target folder with the standard folder dialog.</summary>
    private void BrowseTarget_Click(object sender, RoutedEventArgs e)
    {
        var picked = FolderDialogs.Pick(this, "Select the backup target folder", _viewModel.NewTarget);
        if (picked is not null)
            _viewModel.NewTarget = picked;
    }
}
