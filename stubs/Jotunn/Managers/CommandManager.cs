// Stand-in for Jotunn's CommandManager: registers mods' console commands into the game's Terminal,
// so a typed line runs them.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager s_instance;
        public static CommandManager Instance => s_instance ??= new CommandManager();

        private readonly List<ConsoleCommand> m_commands = new List<ConsoleCommand>();

        /// <summary>Registers the command under its Name; Run gets the words after the name.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name) || cmd.Name.Any(char.IsWhiteSpace))
            {
                Logger.LogError($"Failed to add console command {cmd?.Name}: it needs a name without spaces");
                return;
            }
            string key = cmd.Name.ToLowerInvariant();
            if (m_commands.Any(c => c.Name.ToLowerInvariant() == key) || Terminal.commands.ContainsKey(key))
            {
                Logger.LogWarning($"Failed to add console command {cmd.Name}: a command of that name exists");
                return;
            }
            m_commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args =>
            {
                string[] words = args.Args.Skip(1).ToArray();
                cmd.Run(words, args.Context);
            }, cmd.IsCheat);
        }
    }
}
