/*
 * Validates the subscription tier in the background, exports the viewed day's grouped sessions to
 * a CSV file, and moves the viewed day. Day changes set _viewDate, raise a notification, reload
 * the timeline, then raise a second notification and refresh the previous/next commands. Each
 * await completes before command state is re-evaluated.
 */
using System.Runtime.CompilerServices;
using System.Text;
using QualeNia.Core.Data;
using QualeNia.Core.Models;
using QualeNia.Core.Services;

namespace QualeNia.Core.ViewModels;

public abstract partial class MainViewModelBase<TSessionItem> : BaseViewModel, IDisposable
{
    private async Task ValidateTierAsync()
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run off the calling context, so the
            // outcome is handed back through DispatchToUiAsync.
            var outcome = await Task.Run(() => Tier.EnsureValidatedAsync(default)).ConfigureAwait(false);
            await DispatchToUiAsync(() => OnTierValidated(outcome));
        }
        catch (Exception ex)
        {
            // A validation failure is only logged; OnTierValidated is not called.
            ViewModelLog.Error(Module.cq<string>(1350774084, 0), ex);
        }
    }

    private async Task ExportCsvAsync()
    {
        // Free tier returns silently, without a status message.
        if (Tier.IsFree) return;
        try
        {
            var path = await PickCsvSaveFileAsync(Module.cp<string>(54345558, 0) + _viewDate.ToString(Module.cu<string>(269817179, 0)) + Module.cq<string>(2045524563, 0));
            // A blank path means no file was chosen, so nothing is read or written.
            if (string.IsNullOrWhiteSpace(path))
                return;
            var events = await Storage.GetEventsForDayAsync(_viewDate);
            var ranges = SessionGrouper.GroupRange(events, 5000, 90, 10);
            var sb = new StringBuilder();
            sb.AppendLine(Module.cs<string>(-352186297, 0));
            foreach (var ts in ranges)
            {
                // Every field passes through ViewModelFormatters.Csv. A null Tabs stays null
                // through the conditional. Duration is truncated, so 1 min 59 s gives 1.
                string[] cols =
                [
                    ViewModelFormatters.Csv(ts.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")),
                    ViewModelFormatters.Csv(ts.EndTime.ToLocalTime().ToString(Module.cs<string>(533419953, 0))),
                    ViewModelFormatters.Csv(((int)ts.Duration.TotalMinutes).ToString()),
                    ViewModelFormatters.Csv(ts.ProcessName),
                    ViewModelFormatters.Csv(ts.Url),
                    ViewModelFormatters.Csv(ts.Domain),
                    ViewModelFormatters.Csv(ts.Tabs?.Replace(Module.cs<string>(1138985548, 0), Module.cq<string>(-914796614, 0))),
                    ViewModelFormatters.Csv(ts.EffectiveCategory.ToString())
                ];
                sb.AppendLine(string.Join(Module.cp<string>(2142889764, 0), cols));
            }

            // The whole file is built in memory and written once. Picker, read or write errors
            // land in the catch, which sets the status and logs the date.
            await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8);
            StatusText = Module.cq<string>(1081090496, 0) + path;
        }
        catch (Exception ex)
        {
            StatusText = Module.cu<string>(-610460441, 0) + ex.Message;
            ViewModelLog.Error($"Export failed for {_viewDate:yyyy-MM-dd}", ex);
        }
    }

    private async Task ResetDay()
    {
        // The view always jumps to today, whatever date was shown.
        _viewDate = DateTime.Today;
        Notify(Module.cp<string>(-351195260, 0));
        await RefreshTimelineAsync();
        Notify(Module.cr<string>(-959407743, 0));
        RaiseCommands(PreviousDayCommand, NextDayCommand);
    }

    private async Task ChangeDay(int delta)
    {
        // A negative delta moves back; AddDays keeps any time component of _viewDate.
        _viewDate = _viewDate.AddDays(delta);
        Notify(Module.cp<string>(-351195260, 0));
        await RefreshTimelineAsync();
        Notify(Module.cr<string>(-959407743, 0));
        RaiseCommands(PreviousDayCommand, NextDayCommand);
    }
}
