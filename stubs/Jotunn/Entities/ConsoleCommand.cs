// Stand-in for Jotunn's ConsoleCommand: a mod's command for the game's console.
namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        /// <summary>What the player types to run the command.</summary>
        public abstract string Name { get; }

        /// <summary>The line shown for the command in the console's help.</summary>
        public abstract string Help { get; }

        /// <summary>True when the command needs cheats (devcommands) on.</summary>
        public virtual bool IsCheat => false;

        /// <summary>Runs the command with the words typed after its name.</summary>
        public abstract void Run(string[] args, Terminal context);
    }
}
