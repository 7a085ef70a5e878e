/*
 * Loads the plug-in and checks that exactly ten fighters register. Each survivor must be in the
 * content's survivor list with a translated name, have four slots that hold variants, and have a
 * body index that is set and matches the body catalog's lookup of its prefab.
 */
using System.Linq;
using GohanMod.Example;
using GohanMod.Modules;
using RoR2;
using Xunit;

namespace GohanMod.Tests
{
    public class LoadTests
    {
        [Fact]
        public void TenFightersRegisterWithFourSlotsAndMapToTheirBodies()
        {
            Field.Load();
            Assert.Equal(10, Fighters.All.Count);
            foreach (FighterDef def in Fighters.All)
            {
                Assert.Contains(def.survivor, StandInContent.survivorDefs);
                Assert.NotEqual(def.survivor.displayNameToken, Language.GetString(def.survivor.displayNameToken));
                var slots = Host.Slots(def.bodyPrefab.GetComponent<SkillLocator>()).ToList();
                Assert.Equal(4, slots.Count(s => s.Item2 && s.Item2.skillFamily.variants.Length > 0));
                Assert.NotEqual(BodyIndex.None, def.bodyIndex);
                Assert.Equal(def.bodyIndex, BodyCatalog.FindBodyIndex(def.bodyPrefab));
            }
        }
    }
}
