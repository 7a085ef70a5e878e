using System;
using System.IO;
using GohanMod.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GohanMod.Tests
{
    /// <summary>Loads the plug-in once per test run, as the example's start does, into a fresh folder.</summary>
    public static class Field
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "gohanmod-tests-" + Guid.NewGuid().ToString("N"));

        public static void Load()
        {
            Directory.CreateDirectory(Root);
            Host.Load(Root);
        }

        public static Play Spawn(string key, params string[] choices)
        {
            Load();
            return Host.Spawn(key, choices);
        }
    }
}
