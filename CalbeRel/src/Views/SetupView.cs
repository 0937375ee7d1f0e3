/*
 * Builds the setup screen, which shows what this machine has, what the engine reports as
 * installed, and buttons that run installer scripts. CheckAsync reads machine info while the
 * engine runs its "doctor" command, then rebuilds both lists of rows and sets each Part's Needed
 * flag, the summary and the hint. Every install button goes through AskAndInstallAsync, which may
 * stop with a message or ask for confirmation, then hands off to InstallAsync. InstallAsync runs
 * the scripts in order inside Session.RunAsync, clears downloads, rechecks and reloads the
 * session. The _checking flag keeps checks from overlapping, and _seen holds the last machine
 * reading used by the install questions.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CalbeRel.Core;

namespace CalbeRel.Views;

// The setup screen reads the machine, asks the engine what is installed and offers the
// installers Build_Portable_Env.cmd, Install-Torch-CUDA.cmd and Install-Torch-CPU.cmd,
// each asking before it downloads.
public sealed class SetupView : UserControl
{
    /// <summary>
    /// One installable piece. Id is matched by the Needed rules in CheckAsync and by Question. Name
    /// and Size are translated only when shown. Script is the file handed to Engine.InstallAsync.
    /// </summary>
    private sealed class Part
    {
        public Button Button;
        public bool Needed;
        public string Id = "";
        public string Name = "";
        public string Script = "";
        public string Size = "";
    }

    private readonly StackPanel _machine = new() { Spacing = 0 };
    private readonly StackPanel _rows = new() { Spacing = 0 };
    private readonly TextBlock _summary = Ui.Text("", "cardtitle");
    private readonly List<Part> _parts = new();
    /// <summary>
    /// Enabled only when the session is idle and at least one part is Needed; see ApplyEnabled.
    /// </summary>
    private readonly Button _installNeeded;
    private readonly TextBlock _installNeededHint = new() { HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Set the first time the view becomes visible. Until then no check has run, language changes
    /// trigger nothing, and OfferAsync keeps waiting.
    /// </summary>
    private bool _loadedOnce;
    private bool _checking;
    /// <summary>
    /// Null before the first check, or when MachineInfo.ReadAsync returns null. Question and
    /// AskAndInstallAsync then behave as if Torch is not "cuda" and the redistributable is present.
    /// </summary>
    private MachineInfo? _seen;

    /// <summary>
    /// Used in two places: as the message that blocks an environment install, and as the detail of
    /// the redistributable row when winget is absent.
    /// </summary>
    const string NoWinget = "Microsoft Visual C++ Redistributable не установлен, а winget на этой машине нет: установите его с сайта Microsoft (aka.ms/vs/17/release/vc_redist.x64.exe) и нажмите ПРОВЕРИТЬ СНОВА.";

    public SetupView()
    {
        var machineCard = Ui.Card("ЭТА МАШИНА", _machine, "Процессор, память и видеокарты этой машины и то, что из них следует: на чём пойдёт счёт и какой PyTorch ей подходит.");

        var check = Ui.Btn("ПРОВЕРИТЬ СНОВА", () => _ = CheckAsync(), "small", "Заново смотрит на машину и спрашивает движок, что установлено.", "refresh-cw");

        var found = Ui.Card("ЧТО УСТАНОВЛЕНО", Ui.VStack(8, _summary, _rows, Ui.Rule(), Ui.Wrap(check)),
            "Движок счёта работает на своём Python из папки runtime. В Windows ставится только Microsoft Visual C++ Redistributable, если его там нет.");

        _installNeededHint.Classes.Add("hint");
        Lang.Follow(_installNeededHint);
        var content = Ui.BuildContent("УСТАНОВИТЬ НУЖНОЕ", "download", 13);
        // BuildContent may return a control or a plain string. A string is wrapped in a TextBlock
        // so the hint can be stacked under it and the whole thing centred.
        var icon = content as Control ?? new TextBlock { Text = (string)content };
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        _installNeeded = new Button { Content = new StackPanel { Children = { icon, _installNeededHint } }, MinWidth = 230 };
        _installNeeded.Classes.Add("act");
        _installNeeded.Classes.Add("run");
        // Set by hand because the button's content is a panel, not text.
        AutomationProperties.SetName(_installNeeded, "УСТАНОВИТЬ НУЖНОЕ");
        ToolTip.SetTip(_installNeeded, "Ставит всё, чего этой машине не хватает для счёта: свой Python в папку runtime, PyTorch под эту машину (с CUDA на видеокарте NVIDIA, иначе для процессора) и библиотеки. Скачивает от 0,7 до 3,4 ГБ и перед этим спрашивает. В Windows ставится только Microsoft Visual C++ Redistributable, если его там нет.");
        _installNeeded.Click += (_, _) => _ = InstallNeededAsync();

        // The order here sets the button order and the order InstallNeededAsync passes parts in.
        // Because env is needed only when the engine is incomplete, and cuda only when it is
        // complete, at most one part is ever Needed. The cpu part is never Needed and only runs
        // from its own button.
        AddPart("env", "ОКРУЖЕНИЕ ЦЕЛИКОМ", "от 0,7 до 3,4 ГБ", "Build_Portable_Env.cmd", "Ставит заново всё, что нужно движку: свой Python в папку runtime, PyTorch под эту машину и библиотеки. Для починки, когда движок не отвечает.");
        AddPart("cuda", "PYTORCH ДЛЯ NVIDIA", "около 3 ГБ", "Install-Torch-CUDA.cmd", "PyTorch с CUDA 12.8 для видеокарт NVIDIA: большой снимок считается около минуты. Имеет смысл только на машине с такой видеокартой и драйвером 570 или новее. Скачивает около 3 ГБ.");
        AddPart("cpu", "PYTORCH ДЛЯ ПРОЦЕССОРА", "около 0,7 ГБ", "Install-Torch-CPU.cmd", "PyTorch для машин без видеокарты NVIDIA: счёт тот же, но большой снимок считается около двадцати минут. Скачивает около 0,7 ГБ.");

        var update = Ui.Card("УСТАНОВИТЬ", Ui.VStack(10,
            Ui.Wrap(_installNeeded),
            Ui.Rule(),
            Ui.Wrap(_parts.Select(p => p.Button).ToArray())),
            "Каждая кнопка скачивает и ставит свою часть в папку программы и перед загрузкой спрашивает. Ход установки виден в журнале; её можно остановить кнопкой СТОП и запустить заново.");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10,
            Margin = new Thickness(14, 12, 18, 14)
        };
        var left = new StackPanel { Spacing = 10, Children = { machineCard, update } };
        Grid.SetColumn(left, 0);
        Grid.SetColumn(found, 1);
        found.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(left);
        grid.Children.Add(found);

        Content = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = grid };

        // The first check waits until the view is shown rather than running in the constructor.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible && !_loadedOnce)
            {
                _loadedOnce = true;
                _ = CheckAsync();
            }
        };
        // Button states follow the session's busy flag, so installs can't start while another job
        // runs.
        Session.BusyChanged += ApplyEnabled;
        // The check and the notes spoken from it are built in the current language.
        Lang.Changed += () => { if (_loadedOnce) _ = CheckAsync(); };
    }

    public bool Checking => _checking;
    public string SummaryText => _summary.Text ?? "";
    public bool CanInstallNeeded => _installNeeded.IsEnabled;
    /// <summary>
    /// Returns the ids of the parts the last check marked as needed, in the order the parts were
    /// added.
    /// </summary>
    public IEnumerable<string> Needs() => _parts.Where(p => p.Needed).Select(p => p.Id);
    /// <summary>
    /// Goes through the same Click handler as a real press, so the installer still asks before
    /// downloading.
    /// </summary>
    public void PressInstallNeeded() => _installNeeded.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    void AddPart(string id, string name, string size, string script, string tip)
    {
        var part = new Part { Id = id, Name = name, Size = size, Script = script };
        // A single-part array is passed, so a part can be installed from its own button even when
        // it isn't Needed.
        part.Button = Ui.Btn(name, () => _ = AskAndInstallAsync(new[] { part }), "small", tip, "download");
        _parts.Add(part);
    }

    void ApplyEnabled()
    {
        foreach (var p in _parts) p.Button.IsEnabled = !Session.Busy;
        _installNeeded.IsEnabled = !Session.Busy && _parts.Any(p => p.Needed);
    }

    Task InstallNeededAsync() => AskAndInstallAsync(_parts.Where(p => p.Needed).ToList());

    // Waits for the first check to finish, then offers whatever this machine still needs.
    public async Task OfferAsync()
    {
        // Polls every 250 ms, up to 240 times, so it waits about a minute at most. It leaves early
        // once a first check has started and finished. If the view has never been shown it waits
        // the full minute.
        for (var i = 0; i < 240 && (!_loadedOnce || _checking); i++) await Task.Delay(250);
        if (CanInstallNeeded) await InstallNeededAsync();
    }

    /// <summary>
    /// Builds the confirmation text as paragraphs separated by blank lines. The first paragraphs
    /// depend on the parts; the redistributable and journal paragraphs follow.
    /// </summary>
    string Question(IReadOnlyList<Part> parts)
    {
        var lines = new List<string>();
        if (parts.Any(p => p.Id == "env"))
        {
            lines.Add(Lang.T(Engine.Installed
                ? "Движок счёта будет поставлен заново."
                : "Движок счёта не установлен: без него программа показывает снимки, но не считает."));
            // The size quoted follows the machine's recommended PyTorch build. An unknown machine
            // gets the smaller processor figures.
            lines.Add(Lang.T(_seen?.Torch == "cuda"
                ? "Для этой машины скачается около 3,4 ГБ: Python, PyTorch с CUDA для видеокарты NVIDIA и библиотеки. В папке программы они займут около 7 ГБ."
                : "Для этой машины скачается около 0,7 ГБ: Python, PyTorch для процессора и библиотеки. В папке программы они займут около 3,5 ГБ."));
        }
        else if (parts.Any(p => p.Id == "cuda") && parts.Count == 1 && parts[0].Needed)
        {
            // Reached only when the cuda part is the sole part and the last check marked it
            // Needed. Pressing PYTORCH ДЛЯ NVIDIA when it isn't needed falls through to the
            // generic line.
            lines.Add(Lang.T("Счёт сейчас идёт на процессоре, хотя видеокарта NVIDIA есть. Скачается около 3 ГБ: PyTorch с CUDA; большой снимок будет считаться около минуты вместо двадцати."));
        }
        else
        {
            // Only the first part's size is quoted. For the single-part calls from the part
            // buttons, that is that part's own size.
            lines.Add(Lang.F("{0}: скачается {1}.", string.Join(", ", parts.Select(p => Lang.T(p.Name))), Lang.T(parts[0].Size)));
        }
        // The comparison with false keeps a null _seen on the "nothing installed in Windows" text.
        lines.Add(Lang.T(parts.Any(p => p.Id == "env") && _seen?.VcRedist == false
            ? "В Windows будет установлен Microsoft Visual C++ Redistributable: его требует PyTorch, и Windows спросит разрешение администратора. Всё остальное ставится в папку программы."
            : "В Windows ничего не ставится: всё идёт в папку программы."));
        lines.Add(Lang.T("Ход установки виден в журнале, её можно остановить кнопкой СТОП."));
        return string.Join("\n\n", lines);
    }

    async Task AskAndInstallAsync(IReadOnlyList<Part> parts)
    {
        // Returns silently on an empty list, while the session is busy, or when no owner window
        // exists for the dialogs.
        if (parts.Count == 0 || Session.Busy || Session.Owner is not { } owner) return;

        // The environment needs the redistributable. With neither it nor winget, the user is told
        // how to get it and nothing is downloaded. A null _seen doesn't match this pattern.
        if (parts.Any(p => p.Id == "env") && _seen is { VcRedist: false, Winget: false })
        {
            await Dialogs.Info(owner, Lang.T(NoWinget));
            return;
        }

        if (!await Dialogs.Confirm(owner, Question(parts), "СКАЧАТЬ И УСТАНОВИТЬ", danger: false)) return;

        await InstallAsync(parts);
    }

    async Task InstallAsync(IReadOnlyList<Part> parts)
    {
        if (parts.Count == 0) return;

        (Session.Owner as MainWindow)?.ShowJournal(true);

        // Collects translated names of the parts that finished. After a failure it still lists the
        // earlier ones for the notification.
        var done = new List<string>();
        var ok = await Session.RunAsync(Lang.T("Установка"), async (progress, cancel) =>
        {
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // The counter is 1-based; for example, the second of two parts shows 2/2.
                progress(Lang.F("Установка {0}/{1}: {2}", i + 1, parts.Count, Lang.T(part.Name)), -1);
                Log.Info(Lang.F("Установка: {0}", Lang.T(part.Name)));

                // A non-zero exit code throws out of the callback, so the remaining parts in the
                // list are not run.
                var code = await Engine.InstallAsync(part.Script, "", cancel);
                if (code != 0)
                {
                    throw new InvalidOperationException(Lang.F("{0}: установщик завершился с кодом {1}, подробности в журнале", Lang.T(part.Name), code));
                }
                done.Add(Lang.T(part.Name));
            }
        });

        // After a successful install the downloaded installer files are dropped and the freed
        // size is written to the journal.
        var freed = ok ? await Task.Run(Engine.DropDownloads) : 0L;
        if (freed > 0)
        {
            // Integer division by 1048576 gives whole megabytes; for example, 1,572,864 bytes is
            // logged as 1.
            Log.Info(Lang.F("Кэш и скачанные установочные файлы удалены: {0} МБ", $"{freed / 1048576}"));
        }

        if (done.Count > 0)
        {
            // Shown even after a failure if some parts were done, then at warning level.
            Session.Notify(Lang.F("Установлено: {0}", string.Join(", ", done)), ok ? Level.Ok : Level.Warn);
        }

        // Rechecks before reloading, so the rows and Needed flags reflect what was just installed.
        await CheckAsync();

        // Installing a first engine should end in a working counting screen.
        if (ok && Engine.Installed && await Session.ReloadAsync())
        {
            await Session.EnsureThumbsAsync();
        }
    }

    /// <summary>
    /// Adds one status row: a dot coloured by level, a title that is semi-bold unless the level is
    /// Ok, and a note only when detail is non-empty.
    /// </summary>
    static void Row(StackPanel into, Level level, string title, string detail)
    {
        var dot = Ui.Dot(Ui.LevelInk(level), 10);
        // The top alignment and 4 px margin keep the dot beside the title's first line when the
        // text wraps.
        dot.Margin = new Thickness(0, 4, 0, 0);
        dot.VerticalAlignment = VerticalAlignment.Top;

        var stack = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, FontWeight = level == Level.Ok ? FontWeight.Normal : FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap }
            }
        };
        if (detail.Length > 0) stack.Children.Add(Ui.Note(detail));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        Grid.SetColumn(dot, 0);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(dot);
        grid.Children.Add(stack);

        var border = new Border { Child = grid };
        border.Classes.Add("row");
        into.Children.Add(border);
    }

    public async Task CheckAsync()
    {
        // A second call while a check runs returns at once without waiting for it. A caller
        // awaiting it can therefore continue before the running check ends.
        if (_checking) return;
        _checking = true;

        try
        {
            JsonElement? doctor = null;
            _summary.Text = Lang.T("Проверяю…");
            // Started before the doctor run so the machine reading and the engine query run at the
            // same time.
            var machineTask = MachineInfo.ReadAsync();

            if (Engine.Installed)
            {
                // The doctor runs only if an engine is installed. Of the events it reports, the
                // last one named "doctor" is kept.
                await Engine.RunAsync(new[] { "doctor" }, e =>
                {
                    if (e.GetProperty("event").GetString() == "doctor") doctor = e;
                });
            }

            var machine = await machineTask;
            _seen = machine;

            // Returns "" for a missing or non-string property, so a non-string value counts as
            // absent.
            string S(JsonElement e, string name) =>
                e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

            // Checked apart from the doctor run, so "no Python yet" can be told from "Python
            // present but engine not answering".
            var python = File.Exists(Paths.Python);
            var torch = doctor is null ? "" : S(doctor.Value, "torch");
            var device = doctor is null ? "" : S(doctor.Value, "device");
            var card = doctor is null ? "" : S(doctor.Value, "card");
            var net = doctor is null ? "" : S(doctor.Value, "net");
            // A library counts as missing when there was no doctor reply or its version string is
            // empty. Without a reply all four are listed.
            var modules = new[] { "numpy", "opencv", "pillow", "openpyxl" }
                .Where(name => doctor is null || S(doctor.Value, name).Length == 0)
                .ToList();

            _machine.Children.Clear();
            if (machine is null)
            {
                Row(_machine, Level.Warn, Lang.T("Видеокарты определить не удалось"), Lang.T("Установка считает, что видеокарты NVIDIA нет."));
            }
            else
            {
                Row(_machine, Level.Ok, machine.Cpu.Length > 0 ? machine.Cpu : Lang.T("Процессор не определён"), Lang.F("Память {0} ГБ · {1}", machine.RamGb, machine.Os));

                Row(_machine, Level.Ok, machine.Adapters.Count > 0 ? string.Join(" · ", machine.Adapters) : Lang.T("Видеокарты не найдены"), Lang.T("Видеокарты этой машины."));

                // Only the first matching case is shown, in this order: no NVIDIA card, card too
                // old, driver version unreadable, driver too old, then ready for the card.
                if (!machine.Nvidia)
                {
                    Row(_machine, Level.Note, Lang.T("Видеокарты NVIDIA нет: счёт пойдёт на процессоре"), Lang.T("Счёт тот же, но медленнее: большой снимок считается около двадцати минут вместо одной."));
                }
                else if (machine.Problems.Contains("card_old_for_cuda"))
                {
                    Row(_machine, Level.Note,
                        Lang.F("{0}: эта видеокарта старше, чем умеет PyTorch с CUDA", machine.NvidiaName),
                        Lang.T("Счёт пойдёт на процессоре: он тот же, но медленнее. PyTorch с CUDA считает на видеокартах NVIDIA начиная с GTX 10-й серии."));
                }
                else if (machine.Problems.Contains("driver_unknown"))
                {
                    Row(_machine, Level.Warn,
                        Lang.F("{0}: версия драйвера не читается", machine.NvidiaName),
                        Lang.T("Без версии драйвера PyTorch с CUDA не подобрать: счёт пойдёт на процессоре. Почините драйвер NVIDIA и нажмите ПРОВЕРИТЬ СНОВА."));
                }
                else if (machine.Problems.Contains("driver_old_for_cuda"))
                {
                    Row(_machine, Level.Warn,
                        Lang.F("Драйвер NVIDIA {0} стар для счёта на видеокарте", machine.NvidiaDriver),
                        Lang.F("PyTorch с CUDA 12.8 требует драйвер {0} или новее: счёт пойдёт на процессоре. Обновите драйвер NVIDIA и нажмите ПРОВЕРИТЬ СНОВА.", machine.CudaMinimumDriver));
                }
                else
                {
                    Row(_machine, Level.Ok,
                        Lang.F("Счёт пойдёт на видеокарте NVIDIA, драйвер {0}", machine.NvidiaDriver),
                        Lang.F("Память видеокарты {0} ГБ. Нужен PyTorch с CUDA.", machine.NvidiaMemoryGb));
                }

                if (!machine.VcRedist)
                {
                    Row(_machine, Level.Warn, Lang.T("Microsoft Visual C++ Redistributable не установлен"), machine.Winget
                        ? Lang.T("Его требует PyTorch. Установка поставит его в Windows первым шагом, через winget; Windows спросит разрешение администратора.")
                        : Lang.T(NoWinget));
                }
            }
            Lang.Walk(_machine);

            _rows.Children.Clear();
            // True when the machine reading recommends the CUDA build of PyTorch. With no reading
            // it is false.
            var cuda = machine is not null && machine.Torch == "cuda";
            // One branch applies: no Python, Python without a doctor reply, or full details from
            // the reply.
            if (!python)
            {
                Row(_rows, Level.Bad, Lang.T("Своего Python у программы ещё нет"),
                    Lang.T("Нажмите УСТАНОВИТЬ НУЖНОЕ: Python встанет в папку runtime программы."));
            }
            else if (doctor is null)
            {
                Row(_rows, Level.Bad, Lang.T("Движок не отвечает"),
                    Lang.T("Python на месте, но движок не запустился: подробности в журнале. ОКРУЖЕНИЕ ЦЕЛИКОМ ставит всё заново."));
            }
            else
            {
                Row(_rows, Level.Ok, "Python " + S(doctor.Value, "python"), Paths.Python);

                if (torch.Length == 0)
                {
                    Row(_rows, Level.Bad, Lang.T("PyTorch не установлен"), Lang.T("Без него сеть не считает."));
                }
                else if (device == "cuda")
                {
                    Row(_rows, Level.Ok, "PyTorch " + torch, Lang.F("Счёт идёт на видеокарте: {0}", card));
                }
                else if (cuda)
                {
                    Row(_rows, Level.Warn, "PyTorch " + torch, Lang.T("Счёт идёт на процессоре, хотя видеокарта NVIDIA есть: поставьте PYTORCH ДЛЯ NVIDIA."));
                }
                else
                {
                    Row(_rows, Level.Ok, "PyTorch " + torch, Lang.T("Счёт идёт на процессоре."));
                }

                if (modules.Count > 0)
                {
                    Row(_rows, Level.Bad, Lang.F("Не хватает библиотек: {0}", string.Join(", ", modules)), Lang.T("ОКРУЖЕНИЕ ЦЕЛИКОМ ставит их заново."));
                }
                else
                {
                    Row(_rows, Level.Ok, Lang.T("Библиотеки на месте"),
                        $"NumPy {S(doctor.Value, "numpy")} · OpenCV {S(doctor.Value, "opencv")} · Pillow {S(doctor.Value, "pillow")} · openpyxl {S(doctor.Value, "openpyxl")}");
                }

                if (net.Length > 0)
                {
                    Row(_rows, Level.Ok, Lang.F("Сеть для счёта: {0}", net), S(doctor.Value, "net_file"));
                }
                else
                {
                    Row(_rows, Level.Warn, Lang.T("Обученной сети нет"), Lang.T("В этой копии программы обученной сети нет. Сеть учат на своих снимках вместе с агентом — F1, глава «Работа с Claude и Codex» — или кладут полученный файл сети в папку nets внутри system_core."));
                }
            }
            Lang.Walk(_rows);

            // The environment is complete when Python exists, the doctor answered, PyTorch reports
            // a version and no library is missing.
            var full = python && doctor is not null && torch.Length > 0 && modules.Count == 0;
            foreach (var p in _parts)
            {
                // Example: an NVIDIA machine whose reading recommends cuda, with PyTorch running
                // on the processor. Then full is true and the device is not "cuda", so only the
                // cuda part is Needed, and УСТАНОВИТЬ НУЖНОЕ runs Install-Torch-CUDA.cmd alone.
                p.Needed = p switch
                {
                    { Id: "env" } => !full,
                    { Id: "cuda" } => full && cuda && device != "cuda",
                    _ => false
                };
            }

            // Ready also needs a trained net, and a CUDA device whenever the machine recommends
            // cuda. The summary checks its cases in order: ready, engine incomplete, cuda not in
            // use, and finally complete but with no net.
            var ready = full && net.Length > 0 && (!cuda || device == "cuda");
            _summary.Text = ready ? Lang.T("Всё на месте: можно считать") :
                !full ? Lang.T("Движок не установлен") :
                cuda && device != "cuda" ? Lang.T("Движок работает, но не всё на месте") :
                Lang.T("Движок установлен. Обученной сети нет: считать пока нечем");
            _installNeededHint.Text = _parts.Any(p => p.Needed) ? Lang.T(cuda ? "Python, PyTorch с CUDA, библиотеки" : "Python, PyTorch, библиотеки") : Lang.T("этой машине ничего не нужно");

            // Button states are reapplied because the Needed flags may have changed.
            // Session.Changed is called after the rows and summary are rebuilt.
            ApplyEnabled();
            Session.Changed();
        }
        finally
        {
            // Cleared even when the check throws, so later checks can still run.
            _checking = false;
        }
    }
}
