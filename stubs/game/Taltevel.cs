// Stand-in for the game Taltevel.exe, which these machines lack: it records that it was started
// (time and working folder) in taltevel_started.txt beside itself and exits.
// Built with Mono's compiler: mcs -out:Taltevel.exe stubs/game/Taltevel.cs
using System;
using System.IO;

static class Taltevel
{
    static void Main()
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "taltevel_started.txt");
        File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Environment.CurrentDirectory + "\n");
    }
}
