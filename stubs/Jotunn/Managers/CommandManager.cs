// Stand-in for Jotunn's CommandManager: mods' console commands registered into the game's Terminal.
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
            // A mod's command added again (a plug-in loaded anew) takes the place of the old one; a
            // game command of the same name is kept.
            string key = cmd.Name.ToLowerInvariant();
            int mine = m_commands.RemoveAll(c => c.Name.ToLowerInvariant() == key);
            if (mine == 0 && Terminal.commands.ContainsKey(key))
            {
                Logger.LogWarning($"Failed to add console command {cmd.Name}: the game has a command of that name");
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
