using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CybeVo.App;
using CybeVo.Infrastructure.Scheduling;

namespace CybeVo.Gui;

/// <summary>First-run setup: one folder, one destination, one schedule, ending with one scheduled job.</summary>
public partial class FirstRunWindow : Window
{
    private readonly FirstRunViewModel _viewModel;

    public FirstRunWindow(FirstRunViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        AppIcons.Apply(this, ThemeAppearance.CurrentIsLight);
        DataContext = _viewModel;
    }

    // A PasswordBox cannot be bound, by design, so the passphrase is copied over by hand.
    private void Passphrase_Changed(object sender, RoutedEventArgs e) => _viewModel.Passphrase = PassphraseBox.Password;

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        if (FolderDialogs.Pick(this, "Select the folder to back up", _viewModel.Source) is { } picked)
            _viewModel.Source = picked;
    }

    private void BrowseDestination_Click(object sender, RoutedEventArgs e)
    {
        if (FolderDialogs.Pick(this, "Select where to put the backup", _viewModel.Destination) is { } picked)
            _viewModel.Destination = picked;
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Skip();
        Close();
    }

    private void Complete_Click(object sender, RoutedEventArgs e)
    {
        if (!TimeOnly.TryParse(TimeBox.Text, CultureInfo.InvariantCulture, out var time))
        {
            Message.Text = "Type the time as hours and minutes, for example 02:00.";
            return;
        }
        var kind = (KindBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "daily";
        _viewModel.Frequency = FirstRunViewModel.ScheduleFrom(kind, time.Hour, time.Minute);
        var problem = _viewModel.Validate();
        if (problem != null)
        {
            Message.Text = problem;
            return;
        }
        try
        {
            // With encryption on, Complete keeps the passphrase in the machine store the service reads.
            _viewModel.Complete(new JobStore(JobsViewModel.DefaultJobsPath()));
            Close();
        }
        catch (Exception ex)
        {
            Message.Text = "Error: " + ex.Message;
        }
    }
}
