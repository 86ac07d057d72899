/*
 * Patches a game's managed assembly so the player's spawn routine uses a health value the user
 * types in. The assembly is looked for at two fixed install paths, and the user is asked for the
 * game directory until the file exists. The health text is then checked and turned into a positive
 * int. dnpatch loads every instruction of Player.Spawn and short branches are widened. An integer
 * constant that is stored into a field after a fixed instruction sequence is replaced with the
 * health. The whole edited list is handed back to the patcher and only then saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dnpatch;
using dnlib.DotNet.Emit;

namespace PA_Health_Hack
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("PA HEALTH HACK");
            Console.WriteLine("This mod allows you to change the player's health.");
            Console.WriteLine("If there you find a bug, or have a suggestion, contact me on discord at Modder#0000");
            Console.WriteLine("");

            // The C: install path is tried first and the D: path is the fallback; if neither
            // exists, the loop below takes over.
            string assemblyPath = File.Exists(@"C://Program Files (x86)/Steam/steamapps/common/Project Arrhythmia/Project Arrhythmia_Data/Managed/Assembly-CSharp.dll") ? "C://Program Files (x86)/Steam/steamapps/common/Project Arrhythmia/Project Arrhythmia_Data/Managed/Assembly-CSharp.dll" : @"D://Steam/steamapps/common/Project Arrhythmia/Project Arrhythmia_Data/Managed/Assembly-CSharp.dll";
            while (!File.Exists(assemblyPath))
            {
                Console.WriteLine("Couldn't find the file path for the game directory");
                Console.WriteLine(@"Please type in the game directory's path. Example: C:\Program Files (x86)\Steam\steamapps\common\Project Arrhythmia");

                assemblyPath = Console.ReadLine();
                // The user types the game's root folder, not the dll, so the relative path to the
                // assembly is appended before the loop checks it again.
                assemblyPath += @"\Project Arrhythmia_Data\Managed\Assembly-CSharp.dll";
            }

            Console.WriteLine("Type new player health (The trail will only show up to three health and will show 3 health at first if you set it to less than 3):");
            string healthText = Console.ReadLine();
            // Text is rejected if it doesn't parse, is NaN, is zero or below, or is above
            // int.MaxValue, so the later cast to int stays in range.
            while (!float.TryParse(healthText, out _) || float.IsNaN(float.Parse(healthText)) || float.Parse(healthText) <= 0 || float.Parse(healthText) > int.MaxValue)
            {
                if (float.TryParse(healthText, out _) && float.Parse(healthText) > int.MaxValue)
                {
                    Console.WriteLine("Number is too big. Please enter a smaller number:");
                }
                else
                {
                    Console.WriteLine("Please enter an actual positive number:");
                }

                healthText = Console.ReadLine();
            }

            // The value is floored and raised to at least 1, so "2.7" becomes 2 and "0.5" becomes
            // 1. The Min is still needed because 2147483648f passes the check above (it equals
            // int.MaxValue once converted to float), and Min brings it down to 2147483647.
            int health = (int)Math.Max(1.0, Math.Min(Math.Floor(float.Parse(healthText)), int.MaxValue));

            Patcher patcher = new Patcher(assemblyPath, true);

            // Holds every index from 0 to n-1, so the target covers the whole method and each
            // index pairs with the instruction at the same position.
            List<int> indicesList = new List<int>();

            // Matches the opcodes that push a small int constant: ldc.i4, ldc.i4.s and the
            // one-byte forms for 1 through 8.
            bool HasValidOpcode(Instruction instruction) =>
                    instruction.OpCode == OpCodes.Ldc_I4 ||
                    instruction.OpCode == OpCodes.Ldc_I4_1 ||
                    instruction.OpCode == OpCodes.Ldc_I4_2 ||
                    instruction.OpCode == OpCodes.Ldc_I4_3 ||
                    instruction.OpCode == OpCodes.Ldc_I4_4 ||
                    instruction.OpCode == OpCodes.Ldc_I4_5 ||
                    instruction.OpCode == OpCodes.Ldc_I4_6 ||
                    instruction.OpCode == OpCodes.Ldc_I4_7 ||
                    instruction.OpCode == OpCodes.Ldc_I4_8 ||
                    instruction.OpCode == OpCodes.Ldc_I4_S;

            Console.WriteLine("Loading...");

            // An empty Namespace selects a Player class in the global namespace.
            Target target = new Target
            {
                Namespace = "",
                Class = "Player",
                Method = "Spawn"
            };

            Instruction[] instructions = patcher.GetInstructions(target);

            for (int i = 0; i < instructions.Length; i++)
            {
                indicesList.Add(i);

                // Short branches only reach offsets of -128 to 127 bytes. Replacing a one- or
                // two-byte constant with five-byte ldc.i4 grows the method, so every short branch
                // is widened to its long form.
                if (instructions[i].OpCode == OpCodes.Br_S)
                {
                    instructions[i].OpCode = OpCodes.Br;
                }

                if (instructions[i].OpCode == OpCodes.Brfalse_S)
                {
                    instructions[i].OpCode = OpCodes.Brfalse;
                }

                if (instructions[i].OpCode == OpCodes.Bne_Un_S)
                {
                    instructions[i].OpCode = OpCodes.Bne_Un;
                }

                if (instructions[i].OpCode == OpCodes.Brtrue_S)
                {
                    instructions[i].OpCode = OpCodes.Brtrue;
                }

                if (instructions[i].OpCode == OpCodes.Beq_S)
                {
                    instructions[i].OpCode = OpCodes.Beq;
                }

                if (instructions[i].OpCode == OpCodes.Bge_S)
                {
                    instructions[i].OpCode = OpCodes.Bge;
                }

                if (instructions[i].OpCode == OpCodes.Bgt_S)
                {
                    instructions[i].OpCode = OpCodes.Bgt;
                }

                if (instructions[i].OpCode == OpCodes.Ble_S)
                {
                    instructions[i].OpCode = OpCodes.Ble;
                }

                if (instructions[i].OpCode == OpCodes.Blt_S)
                {
                    instructions[i].OpCode = OpCodes.Blt;
                }

                // Matches a constant that goes straight into stfld, preceded in order by ldsfld,
                // ldfld, ldarg.0, ldfld and callvirt.
                if (HasValidOpcode(instructions.ElementAt(i)) &&
                    instructions.ElementAt(i + 1).OpCode == OpCodes.Stfld &&
                    instructions.ElementAt(i - 1).OpCode == OpCodes.Callvirt &&
                    instructions.ElementAt(i - 2).OpCode == OpCodes.Ldfld &&
                    instructions.ElementAt(i - 3).OpCode == OpCodes.Ldarg_0 &&
                    instructions.ElementAt(i - 4).OpCode == OpCodes.Ldfld &&
                    instructions.ElementAt(i - 5).OpCode == OpCodes.Ldsfld)
                {
                    // The long ldc.i4 form is used because the health may not fit in ldc.i4.s or a
                    // one-byte form.
                    instructions[i] = Instruction.Create(OpCodes.Ldc_I4, health);
                }
            }

            // Indices and Instructions are set together so each edited instruction is written back
            // at its own position.
            target.Indices = indicesList.ToArray();
            target.Instructions = instructions;

            patcher.Patch(target);
            patcher.Save(false);

            Console.WriteLine("Game has been modded. Reopen game to see results.");
            // Waits for a key so the console window stays open after the message.
            Console.ReadKey();
        }
    }
}
