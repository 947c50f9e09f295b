// Stand-in for the game's Terminal: the console's command registry; runs typed lines and prints what they print.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>A typed line split into words; Args[0] is the command.</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>One console command; creating it registers it under its name.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;

        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    /// <summary>Every registered command by lower-case name.</summary>
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Whether cheat commands may run ("devcommands" toggles it).</summary>
    public static bool m_cheat;

    /// <summary>The lines printed so far.</summary>
    public List<string> m_chatBuffer = new List<string>();

    static Terminal()
    {
        new ConsoleCommand("help", "lists the commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                ConsoleCommand c = commands[name];
                if (!c.IsCheat || m_cheat) args.Context?.AddString(c.Command + " - " + c.Description);
            }
        });
        new ConsoleCommand("devcommands", "toggles cheat commands", args =>
        {
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
    }

    /// <summary>Prints a line to standard output and keeps it.</summary>
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.Out.WriteLine(text);
    }

    /// <summary>Finds the typed line's command and runs it; an unknown or locked command is reported.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Args.Length == 0) return;
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args.Args[0]);
            return;
        }
        if (command.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            if (!silentFail) AddString("Cheats are not enabled (type devcommands)");
            return;
        }
        try
        {
            command.RunAction(args);
        }
        catch (Exception e)
        {
            // The game's frame loop would log the escaped exception and go on.
            AddString(e.GetType().Name + ": " + e.Message);
        }
    }
}
