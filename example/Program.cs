// The start: does the host's part and no more. It loads the plug-ins as BepInEx does, puts a
// terminal in use, and types each line read from standard input at it as the game does.
//
//   --landed          the ship is not in orbit
//   --client          this game is a client: purchases are requests to the host
//   --off A,B         the Ship Systems config turns these refits off (ids such as AutoTurret)
//   --no-ship-systems Ship Systems is not installed
//
// "/leave" leaves the terminal and "/use" comes back to it.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using TypedRefits;
using UnityEngine;
using Y4NGZCompany.ShipSystems;
using Y4NGZCompany.ShipSystems.Layout;

ShipCommandController.InOrbit = !args.Contains("--landed");
ShipCommandController.IsHost = !args.Contains("--client");
int off = Array.IndexOf(args, "--off");
if (off >= 0)
    foreach (var key in args[off + 1].Split(','))
        ShipUpgradeCatalog.All.First(d => d.Id.ToString() == key).Enabled = false;

// Ship Systems first, as BepInEx loads a hard dependency before the plug-in that needs it.
if (!args.Contains("--no-ship-systems")) Chainloader.Load(typeof(ShipSystemsPlugin));
Chainloader.Load(typeof(Plugin));

var terminal = new Terminal
{
    groupCredits = 1000,
    terminalInUse = true,
    terminalAudio = new AudioSource(),
    syncedAudios = new[] { new AudioClip { name = "purchase chime" } },
};
Console.WriteLine("At the terminal. Type a line; /leave leaves the terminal, /use comes back.");

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line == "/leave") terminal.QuitTerminal();
    else if (line == "/use") terminal.terminalInUse = true;
    else if (!terminal.terminalInUse) Console.WriteLine("(You are away from the terminal.)");
    else
    {
        terminal.screenText.text += line;
        terminal.textAdded = line.Length;
        terminal.LoadNewNode(terminal.ParsePlayerSentence());
        Show(terminal);
    }
    // Requests sent to the host are handed on, and its verdicts come back, between typed lines.
    string shown = terminal.screenText.text;
    ShipCommandController.Instance?.HandOnRequests();
    if (terminal.screenText.text != shown) Show(terminal);
}

static void Show(Terminal terminal)
{
    Console.WriteLine(terminal.screenText.text.TrimEnd());
    foreach (var clip in terminal.terminalAudio.played) Console.WriteLine("(The terminal plays " + clip.name + ".)");
    terminal.terminalAudio.played.Clear();
    Console.WriteLine();
}
