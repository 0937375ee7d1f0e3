/*
 * Holds the program's shared state as static members: the loaded collection, the selected picture,
 * the settings and the one long-running engine job. Every change is announced through an event
 * raised on the UI thread by way of UI. ReloadAsync asks the engine for the collection and finds
 * the selection again. EnsureThumbsAsync and EnsurePyramidAsync run engine jobs through RunAsync,
 * which admits one job at a time, reports progress and cancellation, and turns failures into
 * notices instead of exceptions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CalbeRel.Core;

namespace CalbeRel;

public static class Session
{
    /// <summary>
    /// Source of the running job's token; it exists only while RunAsync is inside a job, so
    /// CancelOperation does nothing at other times.
    /// </summary>
    private static CancellationTokenSource? _cancel;

    /// <summary>
    /// True only after the engine answered and its answer was parsed; a missing engine sets it
    /// false, and a failed query leaves it as it was.
    /// </summary>
    public static bool Known { get; private set; }

    public static Window? Owner { get; set; }

    public static event Action? Refresh;

    public static void Changed()
    {
        UI(() => Refresh?.Invoke());
    }

    /// <summary>
    /// Runs the action at once when already on the UI thread, otherwise posts it, so in that case
    /// it runs later and the caller does not wait for it.
    /// </summary>
    public static void UI(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }
        Dispatcher.UIThread.Post(action);
    }

    public static Action<string>? Go { get; set; }

    public static Picture? Current { get; private set; }

    public static event Action? CurrentChanged;

    /// <summary>
    /// A picture with the same name as the current one (or null when both are null) replaces
    /// Current quietly, without saving settings or raising CurrentChanged; a different picture is
    /// remembered in settings when it is not null.
    /// </summary>
    public static void Select(Picture? picture)
    {
        if (Current?.Name == picture?.Name)
        {
            Current = picture;
            return;
        }
        Current = picture;
        if (picture != null)
        {
            Settings.Picture = picture.Name;
            Settings.Save();
        }
        UI(() => CurrentChanged?.Invoke());
    }

    /// <summary>
    /// Recomputed from the current collection and settings on each read.
    /// </summary>
    public static CountRun Run => Set.Run(Settings.Run);

    public static async Task<bool> ReloadAsync()
    {
        if (!Engine.Installed)
        {
            Known = false;
            Changed();
            return false;
        }
        try
        {
            var answer = await Engine.AskAsync("info", new[] { "info" });
            if (answer is not { } info)
            {
                Notify("Движок не ответил на вопрос о наборе: подробности в журнале.", Level.Bad);
                return false;
            }
            Set = Collection.Parse(info);
            Known = true;
            // The selection is kept by name across reloads: current "A" is looked up in the new
            // set, and if the set lacks it the old instance stays; with nothing selected, the name
            // saved in settings is tried. CurrentChanged is not raised here.
            var name = Current?.Name ?? Settings.Picture;
            Current = Set.Find(name) ?? Current;
            Changed();
            if (Set.Problem.Length > 0)
            {
                Log.Warn(Set.Problem);
                Notify("Рабочая папка сделана на других снимках: выберите для этого набора свою в НАСТРОЙКАХ.", Level.Bad);
            }
            return true;
        }
        catch (Exception e)
        {
            Notify(Lang.F("Набор не прочитан: {0}", e.Message), Level.Bad);
            return false;
        }
    }

    public static async Task EnsureThumbsAsync()
    {
        // Nothing to do unless the set is known, not empty, and at least one picture lacks a
        // thumbnail.
        if (!Known || Set.Pictures.Count == 0 || Set.Pictures.All(p => p.Thumb.Length > 0)) return;
        await RunAsync(Lang.T("Миниатюры"), async (progress, cancel) =>
        {
            var code = await Engine.RunAsync(new[] { "thumbs" }, e =>
            {
                if (e.GetProperty("event").GetString() == "progress")
                    progress(Lang.F("Миниатюры: {0}", e.GetProperty("picture").GetString() ?? ""),
                        e.GetProperty("share").GetDouble());
            }, cancel);
            // A non-zero exit code is thrown so that RunAsync reports it as a failure notice.
            if (code != 0)
                throw new InvalidOperationException(Lang.F("движок завершился с кодом {0}, подробности в журнале", code));
        });
        // Reloads even when the job failed, was cancelled or was refused as busy.
        await ReloadAsync();
    }

    public static async Task<Picture?> EnsurePyramidAsync(Picture picture)
    {
        if (picture.Pyramid.Length > 0) return picture;
        var done = await RunAsync(Lang.F("Плитки {0}", picture.Name), async (progress, cancel) =>
        {
            var code = await Engine.RunAsync(new[] { "pyramid", picture.Name }, e =>
            {
                if (e.GetProperty("event").GetString() == "progress")
                    progress(Lang.F("Плитки {0}: {1}", picture.Name, e.GetProperty("share").GetDouble().ToString("P0")),
                        e.GetProperty("share").GetDouble());
            }, cancel);
            if (code != 0)
                throw new InvalidOperationException(Lang.F("движок завершился с кодом {0}, подробности в журнале", code));
        });
        // Null means the job did not finish: it was refused as busy, cancelled or failed.
        if (!done) return null;
        await ReloadAsync();
        var fresh = Set.Find(picture.Name);
        // Returns the reloaded instance rather than the argument, and only if it now has a
        // pyramid.
        return fresh?.Pyramid is { Length: > 0 } ? fresh : null;
    }

    public static bool Busy { get; private set; }

    public static event Action? BusyChanged;

    public static double Progress { get; private set; }

    public static event Action? ProgressChanged;

    public static void CancelOperation()
    {
        _cancel?.Cancel();
    }

    public static async Task<bool> RunAsync(string title, Func<Action<string, double>, CancellationToken, Task> work)
    {
        // Only one job runs at a time; a second request is refused with a notice that names the
        // running one.
        if (Busy)
        {
            Notify(Lang.F("Занято: {0}", BusyText), Level.Warn);
            return false;
        }
        Busy = true;
        BusyText = title;
        // Stays -1 until the job first reports a share; the finally block resets it to 0.
        Progress = -1;
        _cancel = new CancellationTokenSource();
        UI(() =>
        {
            BusyChanged?.Invoke();
            ProgressChanged?.Invoke();
        });
        try
        {
            // The job may call this callback from any thread; it stores the values and sends the
            // events to the UI thread.
            await work((text, share) =>
            {
                Progress = share;
                BusyText = text;
                UI(() =>
                {
                    ProgressChanged?.Invoke();
                    BusyChanged?.Invoke();
                });
            }, _cancel.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation through CancelOperation ends here as a warning rather than an error.
            Notify(Lang.F("Остановлено: {0}", title), Level.Warn);
            return false;
        }
        catch (Exception e)
        {
            Notify(Lang.F("{0}: {1}", title, e.Message), Level.Bad);
            return false;
        }
        finally
        {
            Busy = false;
            BusyText = "";
            Progress = 0;
            // Disposed and cleared so that a later CancelOperation cannot reach a finished source.
            _cancel?.Dispose();
            _cancel = null;
            UI(() =>
            {
                BusyChanged?.Invoke();
                ProgressChanged?.Invoke();
                // Refresh is raised after every job, whatever its outcome, so views read the state
                // again.
                Changed();
            });
        }
    }

    public static event Action<string, Level>? Notice;

    public static void Notify(string text, Level level = Level.Note)
    {
        // Text goes through Lang.T here, so callers may pass untranslated text; the translated
        // text reaches both the log and the Notice event.
        text = Lang.T(text);
        switch (level)
        {
            case Level.Ok:
                Log.Ok(text);
                break;
            case Level.Warn:
                Log.Warn(text);
                break;
            case Level.Bad:
                Log.Error(text);
                break;
            default:
                Log.Info(text);
                break;
        }
        UI(() => Notice?.Invoke(text, level));
    }

    /// <summary>
    /// Loaded once, when the class is first used.
    /// </summary>
    public static Settings Settings { get; } = Settings.Load();

    public static Collection Set { get; private set; } = new Collection();

    public static string BusyText { get; private set; } = "";
}
