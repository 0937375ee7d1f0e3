/*
 * Checks core rules without opening the window: how a run counts answers against a threshold given
 * in percent, which run a collection hands out, how the card and driver decide the problems and
 * the torch kind, how the engine reports a cancelled start or a missing Python, and the start
 * program's self test. Most tests use plain objects. The engine test needs the headless app and
 * moves the Python file away only while it runs.
 */
using CalbeRel.Core;

namespace CalbeRel.Tests;

public class CoreTests
{
    [Fact]
    public void Cars_counts_from_the_threshold_up_and_has_no_number_below_what_the_run_recorded()
    {
        // The run kept answers from 0.2 up, and picture "a" has three of them, scored 0.2, 0.25
        // and 0.9.
        var run = new CountRun
        {
            Least = 0.2f,
            Pictures = new Dictionary<string, IReadOnlyList<Answer>> { ["a"] = new[] { new Answer(1, 1, 0.2f), new Answer(2, 2, 0.25f), new Answer(3, 3, 0.9f) } },
        };
        // A threshold of 20 counts the 0.2 answer too, because the count starts at the threshold.
        Assert.Equal(3, run.Cars("a", 20));
        Assert.Equal(1, run.Cars("a", 35));
        // A threshold of 15 lies below the 0.2 the run recorded, so there is no number, as there
        // is none for a picture the run lacks.
        Assert.Null(run.Cars("a", 15));
        Assert.Null(run.Cars("b", 20));
    }

    [Fact]
    public void Run_is_the_named_one_else_the_first_else_an_empty_one()
    {
        var set = new Collection { Runs = new[] { new CountRun { Name = "r1" }, new CountRun { Name = "r2" } } };
        // An unknown name falls back to the first run, and a collection without runs gives an
        // empty run.
        Assert.Equal("r2", set.Run("r2").Name);
        Assert.Equal("r1", set.Run("gone").Name);
        Assert.Empty(new Collection().Run("r1").Pictures);
    }

    [Fact]
    public void The_card_and_its_driver_decide_the_problems_and_the_pytorch()
    {
        // Joins the problems and then the torch kind with commas, so each expected string lists
        // its problems first and "cpu" or "cuda" last.
        string Judge(bool nvidia, string name, string driver)
        {
            var machine = new MachineInfo { Nvidia = nvidia, NvidiaName = name, NvidiaDriver = driver };
            machine.Judge();
            return string.Join(",", machine.Problems.Append(machine.Torch));
        }
        Assert.Equal("cpu", Judge(false, "", ""));
        Assert.Equal("card_old_for_cuda,cpu", Judge(true, "NVIDIA GeForce GTX 970", "575.10"));
        Assert.Equal("driver_unknown,cpu", Judge(true, "NVIDIA GeForce RTX 3060", ""));
        Assert.Equal("driver_old_for_cuda,cpu", Judge(true, "NVIDIA GeForce GTX 1080", "535.54.03"));
        Assert.Equal("cuda", Judge(true, "NVIDIA GeForce RTX 4090", "570.86.10"));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task A_stopped_engine_ends_in_OperationCanceledException_and_a_missing_one_in_minus_one()
    {
        // A token cancelled before the call makes RunAsync throw, not return a code.
        await Assert.ThrowsAsync<OperationCanceledException>(() => Engine.RunAsync(new[] { "thumbs" }, _ => { }, new CancellationToken(true)));
        var python = Paths.Python + ".away";
        // With Python renamed, RunAsync gives -1 and AskAsync gives null; the finally puts the
        // file back for the later tests, which run one after another.
        File.Move(Paths.Python, python);
        try
        {
            Assert.Equal(-1, await Engine.RunAsync(new[] { "where" }, _ => { }));
            Assert.Null(await Engine.AskAsync("info", new[] { "info" }));
        }
        finally
        {
            File.Move(python, Paths.Python);
        }
    }

    [Fact]
    public void Start_exe_self_test_looks_for_App_CalbeRel_exe_beside_it()
    {
        // Takes the newest built Start.exe under Start/bin and copies it into a fresh temporary
        // folder.
        var start = Directory.GetFiles(Path.Combine(Folder.Repo, "Start", "bin"), "Start.exe", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTime).Last();
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.Copy(start, Path.Combine(folder, "Start.exe"));
        int SelfTest()
        {
            using var mono = System.Diagnostics.Process.Start("mono", new[] { Path.Combine(folder, "Start.exe"), "--self-test" });
            mono.WaitForExit();
            return mono.ExitCode;
        }
        // Exits 1 while App/CalbeRel.exe is missing and 0 once it exists, even as an empty file.
        Assert.Equal(1, SelfTest());
        Directory.CreateDirectory(Path.Combine(folder, "App"));
        File.WriteAllText(Path.Combine(folder, "App", "CalbeRel.exe"), "");
        Assert.Equal(0, SelfTest());
    }
}
