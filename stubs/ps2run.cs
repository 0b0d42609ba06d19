/*
 * Stand-in for the port's game runner, ps2run.exe (the recompiled game, not rebuilt here). It reads
 * the arguments as GameState.PlayArguments writes them, checks that the executable and the disc
 * exist, prints what it got, makes the memory card when it is missing, records one vu1 program as
 * a played game does, runs a few seconds and exits 0. Built with mcs by stubs/layout.
 */
using System;
using System.IO;
using System.Threading;

static class Ps2Run
{
    // PlayArguments writes Windows paths relative to work/recomp.
    static string Local(string path) { return path.Replace('\\', '/'); }

    static int Main(string[] args)
    {
        string elf = null, disc = null, gameDir = null, memcard = null, patches = null;
        bool fullscreen = false, widescreen = false;
        for (int i = 0; i < args.Length; i++)
        {
            string next = i + 1 < args.Length ? Local(args[i + 1]) : null;
            switch (args[i])
            {
                case "--disc": disc = next; i++; break;
                case "--game-dir": gameDir = next; i++; break;
                case "--memcard": memcard = next; i++; break;
                case "--patches": patches = next; i++; break;
                case "--fullscreen": fullscreen = true; break;
                case "--window": fullscreen = false; break;
                case "--widescreen": widescreen = true; break;
                default: elf = Local(args[i]); break;
            }
        }
        if (elf == null || !File.Exists(elf)) { Console.Error.WriteLine("ps2run: no executable: " + elf); return 1; }
        if (disc == null || !File.Exists(disc)) { Console.Error.WriteLine("ps2run: no disc: " + disc); return 1; }
        Console.WriteLine("ps2run: " + elf + " from " + disc);
        Console.WriteLine("ps2run: " + (fullscreen ? "full screen" : "window") + (widescreen ? ", widescreen" : ", 4:3"));
        Console.WriteLine("ps2run: patches " + (patches != null && File.Exists(patches) ? File.ReadAllText(patches).Trim() : "none"));
        Console.WriteLine("ps2run: PS2_EE_SPEED=" + (Environment.GetEnvironmentVariable("PS2_EE_SPEED") ?? "100"));

        if (memcard != null && !File.Exists(memcard))
        {
            // An empty 8 MiB card with the header MemoryCard.IsCard looks for.
            byte[] card = new byte[8 * 1024 * 1024];
            byte[] magic = System.Text.Encoding.ASCII.GetBytes("Sony PS2 Memory Card Format 1.2.0.0");
            Array.Copy(magic, card, magic.Length);
            File.WriteAllBytes(memcard, card);
            Console.WriteLine("ps2run: new memory card " + memcard);
        }
        if (gameDir != null)
        {
            string vu1 = Path.Combine(gameDir, "vu1");
            Directory.CreateDirectory(vu1);
            string program = Path.Combine(vu1, "program-" + DateTime.UtcNow.Ticks.ToString("x") + ".bin");
            File.WriteAllBytes(program, BitConverter.GetBytes(DateTime.UtcNow.Ticks));
            Console.WriteLine("ps2run: recorded " + program);
        }
        Thread.Sleep(4000);
        Console.WriteLine("ps2run: game closed");
        return 0;
    }
}
