/*
 * Runs the built program under Mono in a fresh temporary folder that holds a copy of the library
 * at StandIn, feeding its prompts through standard input. Each test then reloads the patched copy
 * with dnlib and reads the constant that Spawn stores as health. Spawn, HealthStore and Health
 * find that constant as the instruction right after Spawn's callvirt. The last test also loads the
 * patched bytes and calls Spawn to see the stored value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using dnlib.DotNet;
using dnlib.DotNet.Emit;
using Xunit;

// Runs the built program under Mono on a copy of the stand-in game library, answering its prompts.
public class ProgramTests
{
    /// <summary>
    /// Four levels up from the test output folder, which is where src and stubs sit.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/PA_Health_Hack.exe");
    static readonly string StandIn = Path.Combine(Root, "stubs/Assembly-CSharp/bin/Debug/net48/Assembly-CSharp.dll");

    // The program's own strings: the default place of the library starts with C://, and the path
    // that it appends to a typed folder with a backslash.
    static readonly string[] Strings = ModuleDefMD.Load(File.ReadAllBytes(Exe)).GetTypes()
        .SelectMany(t => t.Methods).Where(m => m.HasBody)
        .SelectMany(m => m.Body.Instructions).Select(i => i.Operand).OfType<string>().ToArray();
    static readonly string DefaultPlace = Strings.First(s => s.StartsWith("C://"));
    /// <summary>
    /// Backslashes become slashes and "game" goes in front, so typing ./game leads the program to
    /// this copy.
    /// </summary>
    static readonly string InGameFolder = "game" + Strings.First(s => s.StartsWith("\\")).Replace('\\', '/');

    // Copies the stand-in to that path below a fresh folder.
    static (string dir, string dll) LayOut(string path)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string dll = Path.Combine(dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(dll));
        File.Copy(StandIn, dll);
        return (dir, dll);
    }

    static string Run(string dir, string input)
    {
        var start = new ProcessStartInfo("mono", $"\"{Exe}\"")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        // Makes Mono match paths that use backslashes or differ in letter case.
        start.Environment["MONO_IOMAP"] = "all";
        using var process = Process.Start(start);
        // Reading starts before any input is written, so a full output pipe cannot stall the
        // child.
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(input);
        // Closing input ends the answers, so any extra prompt meets end of input instead of
        // waiting.
        process.StandardInput.Close();
        // After 30 seconds the process is killed, and whatever it printed is still returned.
        if (!process.WaitForExit(30000))
        {
            process.Kill();
        }
        return output.Result;
    }

    static List<Instruction> Spawn(string dll) =>
        ModuleDefMD.Load(File.ReadAllBytes(dll)).Find("Player", false).FindMethod("Spawn").Body.Instructions.ToList();

    // Spawn's only callvirt reads the player from the list; the constant after it is the health.
    static int HealthStore(List<Instruction> spawn) => spawn.FindIndex(i => i.OpCode == OpCodes.Callvirt) + 1;

    static int Health(string dll)
    {
        var spawn = Spawn(dll);
        return spawn[HealthStore(spawn)].GetLdcI4Value();
    }

    [Fact]
    public void FindsTheLibraryAtTheDefaultPlaceElseAsksForTheFolder()
    {
        const string asked = "Please type in the game directory's path";
        var (dir, dll) = LayOut(DefaultPlace);
        Assert.DoesNotContain(asked, Run(dir, "5\n"));
        Assert.Equal(5, Health(dll));

        (dir, dll) = LayOut(InGameFolder);
        string output = Run(dir, "./nowhere\n./game\n5\n");
        // Two prompts split the output into 3 parts: one at start and one after ./nowhere fails.
        Assert.Equal(3, output.Split(asked).Length);
        Assert.Equal(5, Health(dll));
    }

    [Fact]
    public void AsksAgainForABadHealthAndFloorsAGoodOne()
    {
        var (dir, dll) = LayOut(DefaultPlace);
        // abc, NaN and 0 are each refused as not positive, 3000000000 is too big, and 2.7 becomes
        // 2.
        string output = Run(dir, "abc\nNaN\n0\n3000000000\n2.7\n");
        Assert.Contains("\nPlease enter an actual positive number:\nPlease enter an actual positive number:\n" +
                        "Please enter an actual positive number:\n" +
                        "Number is too big. Please enter a smaller number:\nLoading...\n", output);
        Assert.Equal(2, Health(dll));

        // The same, already patched copy is patched again, and 0.5 yields 1.
        Run(dir, "0.5\n");
        Assert.Equal(1, Health(dll));
    }

    [Fact]
    public void PatchesOnlyTheSpawnHealthAndWidensTheShortBranches()
    {
        var (dir, dll) = LayOut(DefaultPlace);
        var before = Spawn(dll);
        Assert.Contains("Game has been modded. Reopen game to see results.", Run(dir, "1000\n"));
        var after = Spawn(dll);

        int store = HealthStore(after);
        // 1000 needs the long ldc.i4 form, since the short form only takes -128 to 127.
        Assert.Equal((OpCodes.Ldc_I4, 1000), (after[store].OpCode, after[store].GetLdcI4Value()));
        Assert.Equal(OpCodes.Stfld, after[store + 1].OpCode);
        // An unchanged count keeps the indices aligned for the check below.
        Assert.Equal(before.Count, after.Count);
        for (int i = 0; i < before.Count; i++)
        {
            // Every other constant, such as the lives values 2 and 4, must be unchanged.
            if (i != store && before[i].IsLdcI4())
            {
                Assert.Equal((before[i].OpCode, before[i].GetLdcI4Value()), (after[i].OpCode, after[i].GetLdcI4Value()));
            }
        }
        Assert.Contains(before, i => i.OpCode.OperandType == OperandType.ShortInlineBrTarget);
        // After patching, Spawn must hold no short-form branch.
        Assert.DoesNotContain(after, i => i.OpCode.OperandType == OperandType.ShortInlineBrTarget);

        Assembly game = Assembly.Load(File.ReadAllBytes(dll));
        Type player = game.GetType("Player");
        // A default Player has playerIndex 0, so Spawn writes players[0].health.
        player.GetMethod("Spawn").Invoke(Activator.CreateInstance(player), null);
        dynamic manager = game.GetType("PlayerManager").GetField("inst").GetValue(null);
        Assert.Equal(1000, (int)manager.players[0].health);
    }
}
