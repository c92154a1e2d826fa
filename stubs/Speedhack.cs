// Stand-in for the speed hook inside the running game, a host that is not rebuilt here. The
// settings page's speed step hands the new speed to the game (SetSpeed) and then stores it
// (WriteSetting). The game takes its speed from the stored option, as the F9 menu's speed reaches
// it (BrinemexOptions.Speed), so this stand-in stores the speed there and pokes no process.
using System;
using System.Threading.Tasks;

namespace IxdeTor
{
    internal static class Speedhack
    {
        /// <summary>The game with this pid runs at speed; refused when no game runs (pid 0), so nothing is stored.</summary>
        public static void SetSpeed(int pid, double speed)
        {
            if (pid == 0) throw new InvalidOperationException(T.S("FC 27 draait niet.", "FC 27 is not running."));
        }

        /// <summary>Stores the speed the game reads. on (the stored speedhack switch) is not stored
        /// again: the option keeps its own switch, which the settings row sets.</summary>
        public static Task WriteSetting(bool on, double speed)
        {
            BrinemexOptions.Speed = speed;
            return Task.CompletedTask;
        }
    }
}
