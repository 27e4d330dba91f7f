/*
 * Runs one scripted mining session from the command line. It checks the arguments, sets up the
 * world and player, loads the plug-in and builds the chosen deposits. With --toggle it first
 * presses the plug-in's toggle key for one frame. The player then hits the nearest piece until it
 * breaks, and the host runs until idle while newly broken pieces are printed. The plug-in is
 * destroyed before the final report of pieces left, ground drops, pickaxe durability, stamina,
 * skill and elapsed game time.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OreExcavation.Example
{
    /// <summary>Example (vein|rocks|nodes) N [--toggle]: builds the deposit, lets the player break
    /// its nearest piece and prints what the plug-in does.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Invariant culture keeps a dot as the decimal mark in every printed number, e.g. 1.54
            // rather than 1,54.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            bool toggle = args.Contains("--toggle");
            string[] rest = args.Where(a => a != "--toggle").ToArray();
            // An argument list other than one known kind and a whole count of at least 1 prints
            // usage and exits with 2. For example, "vein 0", "ore 3" or "vein 3 extra" all fail.
            if (rest.Length != 2 || !int.TryParse(rest[1], out int count) || count < 1 || !new[] { "vein", "rocks", "nodes" }.Contains(rest[0]))
            {
                System.Console.WriteLine("usage: Example (vein|rocks|nodes) N [--toggle]");
                return 2;
            }

            Player player = Host.SetUpWorld();
            GameObject plugin = Host.LoadPlugin();
            List<Deposit> deposits = rest[0] == "vein" ? new List<Deposit> { Host.BuildVein(count) }
                : rest[0] == "rocks" ? Host.BuildRocks(count) : Host.BuildNodes(count);

            if (toggle)
            {
                // A key counts as down only within a frame, so one frame is run after the press
                // and before any hit.
                Engine.PressKey(OreExcavationPlugin.toggleKey.Value.MainKey);
                Engine.RunFrame();
            }

            GameObject target = Host.NearestPiece(deposits);
            int hits = Host.HitUntilBroken(target);
            System.Console.WriteLine($"[{Time.time:0.00}s] player broke {target.name} with {hits} hits");
            // This reports the player's own break before the host starts stepping. PrintBreaks is
            // also handed to RunUntilIdle for the breaks that follow.
            PrintBreaks(deposits);
            Host.RunUntilIdle(() => PrintBreaks(deposits));
            Object.Destroy(plugin);

            System.Console.WriteLine("--- report ---");
            for (int i = 0; i < deposits.Count; i++)
                System.Console.WriteLine($"{deposits[i].Name} #{i + 1}: {deposits[i].PiecesLeft} of {deposits[i].Pieces.Count} pieces left");
            foreach (ItemDrop drop in Host.DropsOnGround())
                System.Console.WriteLine($"drop {drop.m_itemData.m_shared.m_name} x{drop.m_itemData.m_stack} at {drop.transform.position}");
            System.Console.WriteLine($"pickaxe durability: {player.GetCurrentWeapon().m_durability:0.00}");
            System.Console.WriteLine($"stamina: {player.m_stamina:0.00} of {player.GetMaxStamina():0}");
            System.Console.WriteLine($"Pickaxes skill: {player.GetSkillLevel(Skills.SkillType.Pickaxes):0.00}");
            System.Console.WriteLine($"game seconds elapsed: {Time.time:0.00}");
            return 0;
        }

        private static void PrintBreaks(List<Deposit> deposits)
        {
            for (int d = 0; d < deposits.Count; d++)
            {
                foreach (int piece in deposits[d].TakeNewlyBroken())
                    System.Console.WriteLine($"[{Time.time:0.00}s] broken: {deposits[d].Name} #{d + 1} piece {piece}");
            }
        }
    }
}
