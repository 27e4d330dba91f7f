using System;
using System.IO;
using System.Linq;
using OreExcavation.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OreExcavation.Tests
{
    /// <summary>Each test gets a fresh world with the local player, the plug-in loaded from a config
    /// folder of its own, and the console captured.</summary>
    public abstract class PluginTest : IDisposable
    {
        private readonly TextWriter m_stdout = System.Console.Out;
        protected readonly StringWriter Output = new StringWriter();
        protected readonly string ConfigFile;
        protected readonly Player Player;
        protected readonly GameObject Plugin;

        protected PluginTest()
        {
            string folder = Path.Combine(Path.GetTempPath(), "oreexcavation-tests-" + Guid.NewGuid().ToString("N"));
            BepInEx.Paths.ConfigPath = folder;
            ConfigFile = Path.Combine(folder, OreExcavationPlugin.PluginGuid + ".cfg");
            System.Console.SetOut(Output);
            Player = Host.SetUpWorld();
            Plugin = Host.LoadPlugin();
        }

        /// <summary>The player breaks the piece nearest to them, then frames run until no chain does.
        /// Returns the indexes of the pieces in the order they broke, over all deposits.</summary>
        protected static string BreakNearest(params Deposit[] deposits)
        {
            Host.HitUntilBroken(Host.NearestPiece(deposits));
            string order = string.Empty;
            Host.RunUntilIdle(() => order += string.Concat(deposits.SelectMany(d => d.TakeNewlyBroken())));
            return order;
        }

        protected static int PiecesLeft(params Deposit[] deposits) => deposits.Sum(d => d.PiecesLeft);

        public void Dispose()
        {
            Engine.Reset();
            System.Console.SetOut(m_stdout);
            Directory.Delete(BepInEx.Paths.ConfigPath, true);
        }
    }
}
