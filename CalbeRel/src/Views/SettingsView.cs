/*
 * A settings page where the user picks the pictures folder, the work folder and the report folder,
 * and sees where the Python runtime and the engine script are expected. Each chosen folder is
 * written into Session.Settings and saved. For pictures and work, a session reload follows. Show
 * rebuilds every label, chip selection and button state from Session, and runs after each change,
 * on Session.Refresh and on Lang.Changed. The check button runs the engine with the "where"
 * argument and reports whether it exited with code 0.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CalbeRel.Core;

namespace CalbeRel.Views;

/// <summary>Настройки: где лежат снимки, где рабочая папка и папка отчётов, что за движок.</summary>
public sealed class SettingsView : UserControl
{
    /// <summary>
    /// These captions start empty and are filled only by Show.
    /// </summary>
    private readonly TextBlock _picturesFolder, _workFolder, _reportFolder, _python, _engine;
    /// <summary>
    /// An empty setting string maps to the "default" chip, and any non-empty string maps to
    /// "folder".
    /// </summary>
    private readonly Ui.ChipGroup _picturesPlace, _workPlace;
    private readonly Button _choosePictures, _chooseWork;

    public SettingsView()
    {
        _picturesFolder = Ui.Text("", "caption");
        _workFolder = Ui.Text("", "caption");
        _reportFolder = Ui.Text("", "caption");
        _python = Ui.Text("", "caption");
        _engine = Ui.Text("", "caption");

        // ==== СНИМКИ ====
        _picturesPlace = new Ui.ChipGroup(new[] {
             ("default", "ПО УМОЛЧАНИЮ", "Папка со снимками внутри Pictures в папке данных рядом с программой (Briterel Counters Data\\Cars Counter или Cars Counter): та, на которой сделана рабочая папка Work, а в новой папке данных — первая по имени. Диск нигде не записан: папки переносятся на другую машину как есть.")
            , ("folder", "В ПАПКЕ ПОЛЬЗОВАТЕЛЯ", "Любая папка со снимками: другой город или другая съёмка. Каждый снимок — файл .jpg со своим файлом привязки .tab; имя кончается номером столбца и строки (_2-3).") },
            Session.Settings.Pictures.Length > 0 ? "folder" : "default", true);
        // The setting is written only when the dialog returns a non-empty path, so a cancelled
        // dialog leaves it unchanged.
        _choosePictures = Ui.Btn("ВЫБРАТЬ ПАПКУ…", () => _ = ChooseAsync("Папка со снимками", f => Session.Settings.Pictures = f), "small",
            tip: "Папка со снимками, которые считаются. Программа их только читает.", icon: "folder-open");
        // This opens the resolved folder from Session.Set rather than the raw setting, so it also
        // works in default mode.
        var openPictures = Ui.Btn("ОТКРЫТЬ", () => Open(Session.Set.PicturesFolder), "small",
            tip: "Открыть папку со снимками.", icon: "folder-open");
        // ChooseAsync returns at its first await, so this Show runs while the picker is still
        // open. Because the setting is still empty, it puts the chip back on "default" until a
        // path is taken.
        _picturesPlace.Changed += m =>
        {
            if (m == "default")
            {
                // Clearing, saving and reloading happen only if a path was stored; picking
                // "default" again when the setting is already empty writes nothing.
                if (Session.Settings.Pictures.Length > 0) { Session.Settings.Pictures = ""; Session.Settings.Save(); _ = Session.ReloadAsync(); }
            }
            else if (Session.Settings.Pictures.Length == 0)
                _ = ChooseAsync("Папка со снимками", f => Session.Settings.Pictures = f);
            Show();
        };
        var picturesCard = Ui.Card("СНИМКИ",
            Ui.VStack(8,
                _picturesPlace.Panel,
                Ui.HStack(8, _choosePictures, openPictures),
                _picturesFolder),
            "Какие снимки считаются. Снимки — исходный материал: программа их только читает, их всегда можно скопировать заново. Считается один набор: снимки другой съёмки того же места — другой набор со своей рабочей папкой.");

        // ==== РАБОЧАЯ ПАПКА ====
        _workPlace = new Ui.ChipGroup(new[] {
             ("default", "ПО УМОЛЧАНИЮ", "Папка Work в папке данных — для первого набора снимков; для другого набора — своя папка Work-<имя набора> рядом с ней.")
            , ("folder", "В ПАПКЕ ПОЛЬЗОВАТЕЛЯ", "Разметка, итоги счёта и плитки просмотра этих снимков лежат в выбранной папке. У каждого набора снимков рабочая папка своя.") },
            Session.Settings.Work.Length > 0 ? "folder" : "default", true);
        _chooseWork = Ui.Btn("ВЫБРАТЬ ПАПКУ…", () => _ = ChooseAsync("Рабочая папка", f => Session.Settings.Work = f), "small",
            tip: "Рабочая папка этого набора снимков. Пустая папка годится: считать можно сразу — сеть идёт с программой.", icon: "folder-open");
        var openWork = Ui.Btn("ОТКРЫТЬ", () => Open(Session.Set.Work), "small",
            tip: "Открыть рабочую папку.", icon: "folder-open");
        // Same rules as the pictures chips, applied to Settings.Work.
        _workPlace.Changed += m =>
        {
            if (m == "default")
            {
                if (Session.Settings.Work.Length > 0) { Session.Settings.Work = ""; Session.Settings.Save(); _ = Session.ReloadAsync(); }
            }
            else if (Session.Settings.Work.Length == 0)
                _ = ChooseAsync("Рабочая папка", f => Session.Settings.Work = f);
            Show();
        };
        var workCard = Ui.Card("РАБОЧАЯ ПАПКА",
            Ui.VStack(8, _workPlace.Panel, Ui.HStack(8, _chooseWork, openWork), _workFolder),
            "Где лежит то, что сделано из снимков: разметка, итоги счёта, плитки просмотра, сети, обученные на этой разметке. Разметка — часы работы глазом, программа её не стирает. Сеть, которой программа считает, лежит в самой программе и от этой папки не зависит.");

        // ==== ОТЧЁТЫ ====
        var chooseReport = Ui.Btn("ВЫБРАТЬ ПАПКУ…", () => _ = ChooseAsync("Папка для отчётов", f => Session.Settings.ReportFolder = f, reload: false), "small",
            tip: "Папка, в которую выгружаются отчёты и слои для MapInfo.", icon: "folder-open");
        // This opens the raw setting, which stays empty until a folder is chosen, so Open then
        // shows a note instead.
        var openReport = Ui.Btn("ОТКРЫТЬ", () => Open(Session.Settings.ReportFolder), "small",
            tip: "Открыть папку отчётов.", icon: "folder-open");
        var reportCard = Ui.Card("ОТЧЁТЫ",
            Ui.VStack(8, Ui.HStack(8, chooseReport, openReport), _reportFolder),
            "Куда выгружаются отчёты Word и Excel и слои для MapInfo. Кнопки выгрузки в разделе СЧЁТ открывают выбор папки на этом месте; отчёт всегда можно выгрузить заново — числа берутся из счёта.");

        // ==== ДВИЖОК ====
        foreach (var t in new[] { _picturesFolder, _workFolder, _reportFolder, _python, _engine }) t.TextWrapping = TextWrapping.Wrap;
        // Fire-and-forget: the button returns at once and the notice arrives when the engine
        // exits.
        var check = Ui.Btn("ПРОВЕРИТЬ", () => _ = CheckAsync(), "small",
            tip: "Спрашивает движок, какие папки, какой torch и какую видеокарту он видит. Ответ — в журнале.", icon: "refresh-cw");
        var engineCard = Ui.Card("ДВИЖОК",
            Ui.VStack(8, _python, _engine, Ui.HStack(8, check)),
            "Движок — программа на Python в папке system_core. Работает на своём Python из папки runtime программы (в нём PyTorch и OpenCV; на машине с видеокартой NVIDIA — с CUDA). Ставится в разделе УСТАНОВКА.");

        // Horizontal scrolling is off so the wrapped captions break at the view's width instead of
        // widening it.
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        scroll.Content = new StackPanel
        {
            Margin = new Thickness(14, 12, 18, 14), Spacing = 10,
            Children = { picturesCard, workCard, reportCard, engineCard },
        };
        Content = scroll;

        // Re-running Show on refresh and on language change keeps paths, existence markers and
        // translations current.
        Session.Refresh += Show;
        Core.Lang.Changed += Show;
        Show();
    }

    private void Show()
    {
        // Выбор сразу становится настройкой: выбранный вариант — отмеченный. Показанное отражает
        // состояние: папка выбрана или нет.
        bool pictures = Session.Settings.Pictures.Length > 0, work = Session.Settings.Work.Length > 0;
        // notify: false keeps Select from raising Changed; otherwise the handlers would run again
        // and could clear a setting or open a picker.
        _picturesPlace.Select(pictures ? "folder" : "default", notify: false);
        _workPlace.Select(work ? "folder" : "default", notify: false);
        // The choose buttons work only in folder mode; in default mode, selecting the "folder"
        // chip is how a first folder is picked.
        _choosePictures.IsEnabled = pictures;
        _chooseWork.IsEnabled = work;
        // When the session is known, this shows the resolved path plus a marker if the directory
        // is missing. Otherwise it shows the raw setting, or a description of the default place
        // when the setting is empty.
        _picturesFolder.Text = Session.Known
            ? Session.Set.PicturesFolder + (System.IO.Directory.Exists(Session.Set.PicturesFolder) ? "" : " — " + Lang.T("папки нет"))
            : (pictures ? Session.Settings.Pictures : Lang.T("папка со снимками внутри Pictures в папке данных рядом с программой"));
        // A non-empty Session.Set.Problem adds a warning that this work folder belongs to other
        // pictures.
        _workFolder.Text = Session.Known
            ? Session.Set.Work + (Session.Set.Problem.Length > 0 ? " — " + Lang.T("сделана на других снимках: этому набору нужна своя рабочая папка") : "")
            : (work ? Session.Settings.Work : Lang.T("папка Work в папке данных рядом с программой"));
        // An empty ReportFolder means none is chosen yet.
        _reportFolder.Text = Session.Settings.ReportFolder.Length > 0 ? Session.Settings.ReportFolder : Lang.T("ещё не выбрана: её спросит первая выгрузка");
        // File existence is checked on every Show, so the status changes after a refresh or a
        // language switch.
        _python.Text = "Python: " + Paths.Python + " — " + Lang.T(System.IO.File.Exists(Paths.Python) ? "найден" : "не найден: откройте раздел УСТАНОВКА");
        _engine.Text = Lang.T("Движок:") + " " + Paths.EngineMain + " — " + Lang.T(System.IO.File.Exists(Paths.EngineMain) ? "найден" : "не найден");
    }

    private static void Open(string folder)
    {
        // An empty path or a missing directory ends in a note instead of a Shell.Open call.
        if (folder.Length > 0 && System.IO.Directory.Exists(folder)) { Shell.Open(folder); return; }
        Session.Notify("Этой папки ещё нет.", Level.Note);
    }

    private async Task ChooseAsync(string title, Action<string> take, bool reload = true)
    {
        // Without an owner window no dialog can open; Show still runs, so a chip just set to
        // "folder" falls back to what the settings say.
        if (Session.Owner is not { } owner) { Show(); return; }
        var folder = await Dialogs.PickFolder(owner, Lang.T(title));
        // A null or empty result means the dialog was cancelled, and nothing is saved or reloaded.
        if (folder is { Length: > 0 })
        {
            take(folder);
            Session.Settings.Save();
            // reload is false only for the report folder choice.
            if (reload) await Session.ReloadAsync();
        }
        // This runs after a cancel as well, so the chips and buttons always end up matching the
        // saved settings.
        Show();
    }

    private static async Task CheckAsync()
    {
        // The journal is opened before the run. The output callback below ignores the lines, and
        // the notice points the user to the journal.
        if (Session.Owner is MainWindow w) w.ShowJournal(true);
        var code = await Engine.RunAsync(new[] { "where" }, _ => { });
        // Exit code 0 gives a Done notice; any other code gives a Warn notice.
        Session.Notify(code == 0 ? "Движок ответил: смотрите журнал." : "Движок не ответил: смотрите журнал.",
            code == 0 ? Level.Done : Level.Warn);
    }
}
