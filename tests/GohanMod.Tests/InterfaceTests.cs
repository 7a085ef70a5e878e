/*
 * Checks the Ki HUD, the config file and its migration, options registration, character-select
 * scrolling, the title lineup, item masks with run drop tables, and the example's startup switches
 * and autotest modes. Some tests play in-process through Field and put back, in finally, any
 * config value they change. Others start the built example.dll under dotnet in a separate process
 * with a fresh temporary root. Those read its standard output or the report it writes under
 * dbz_autotest in that root. Before a child process starts, the DBZ_ switches inherited from the
 * test runner are removed and only the test's own values are set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Example;
using GohanMod.Modules;
using RiskOfOptions;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GohanMod.Tests
{
    /// <summary>The interface and the tools, through the plug-in as the example's start joins them.</summary>
    public class InterfaceTests
    {
        /// <summary>Runs the built example in a fresh process with the given environment; returns its output.</summary>
        private static string RunExample(string root, string args, params (string, string)[] env) => RunExampleFrom(AppContext.BaseDirectory, root, args, env);

        /// <summary>
        /// bin is the folder holding example.dll, which lets a test run a trimmed copy of the
        /// build.
        /// </summary>
        private static string RunExampleFrom(string bin, string root, string args, params (string, string)[] env)
        {
            string dll = Path.Combine(bin, "example.dll");
            // Root is quoted so paths with spaces survive. args is appended as is, so "Goku
            // wait:1" reaches the example as two arguments.
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" --root \"" + root + "\" " + args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // Switches inherited from the runner's environment are removed so they cannot change
            // the child's mode.
            foreach (string name in new[] { "DBZ_VANILLA", "DBZ_ONLY", "DBZ_AUTOTEST", "DBZ_TITLEWAIT", "DBZ_ATTACKLOOPS", "DBZ_REEL" })
            {
                info.Environment.Remove(name);
            }
            foreach (var (name, value) in env)
            {
                // The test's own switches are applied after the removal, so they always reach the
                // child.
                info.Environment[name] = value;
            }
            using Process p = Process.Start(info);
            // Standard error is read asynchronously while standard output is read to the end. This
            // way neither pipe can fill up and stall the child while the other is drained.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // A non-zero exit fails the test with both streams in the message.
            Assert.True(p.ExitCode == 0, output + err.Result);
            return output;
        }

        private static string TempRoot()
        {
            // Each call gets its own GUID-named folder, so runs never share config or reports.
            string root = Path.Combine(Path.GetTempPath(), "gohanmod-ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// Find returns null for a missing child, so a missing element surfaces as an exception
        /// here.
        /// </summary>
        private static string Text(Transform root, string name) => root.Find(name).GetComponent<TextMeshProUGUI>().text;

        [Fact]
        public void KiHudShowsTheFightersKiFormUltimateAndPopupsAndHidesWithTheConfig()
        {
            Play play = Field.Spawn("Goku");
            // The HUD that belongs to this play is the one whose target is the spawned body.
            HUD hud = HUD.readOnlyInstanceList.Single(h => h.targetBodyObject == play.body.gameObject);
            Assert.NotNull(hud.GetComponent<KiHudBar>());
            // Popup is a static call; its message joins the same queue as messages from earlier
            // plays.
            KiHudBar.Popup("Kaioken!", Color.red);
            // Popups queued by earlier plays show first, one every 2.2 s.
            Transform popup = hud.mainContainer.transform.Find("GohanPopup");
            // Up to 120 batches of 10 frames. The popup object is looked up again each time
            // because it may not exist until the queue reaches it.
            for (int i = 0; i < 120 && (!popup || !Text(popup, "Popup").Contains("Kaioken!")); i++)
            {
                play.Frames(10);
                popup = hud.mainContainer.transform.Find("GohanPopup");
            }
            Transform bar = hud.mainContainer.transform.Find("GohanHud");
            Assert.True(bar.gameObject.activeSelf);
            // The text starts with floored current and maximum ki, such as "KI 100 / 100".
            Assert.StartsWith("KI " + Mathf.FloorToInt(play.Controller.Ki) + " / " + Mathf.FloorToInt(GohanKi.GetMax(play.body)), Text(bar, "KiText"));
            // A fresh Goku is at mastery level 1 with the next form, forms[1], named as the goal,
            // and no ultimate unlocked yet.
            Assert.Contains("Mastery Lv 1", Text(bar, "Form"));
            Assert.Contains(play.def.forms[1].displayName, Text(bar, "Form"));
            Assert.Contains("Transform to unlock", Text(bar, "Ult"));
            Assert.Contains("Kaioken!", Text(popup, "Popup"));
            try
            {
                // A single frame must be enough for the bar to hide when the option is turned off.
                GohanConfig.ShowKiBar.Value = false;
                play.Frames(1);
                Assert.False(bar.gameObject.activeSelf);
            }
            finally
            {
                // Restored to true so later HUD checks see the bar.
                GohanConfig.ShowKiBar.Value = true;
            }
        }

        [Fact]
        public void ConfigIsWrittenWithEverySectionAndEditsAndMigrationsApplyOnTheNextLoad()
        {
            Field.Load();
            // The config file lives under Root/config and is named after the plug-in GUID.
            string file = Path.Combine(Field.Root, "config", GohanPlugin.GUID + ".cfg");
            string[] lines = File.ReadAllLines(file);
            // Numbered sections, then per-fighter sections named "fighter - topic".
            foreach (string header in new[] { "[1. Controls]", "[2. Ki]", "[3. Ki Costs]", "[4. Mastery]", "[5. Interface]",
                "[6. Form - Super Saiyan]", "[7. Sounds]", "[9. Debug]", "[Goku - Ki Costs]", "[Goku - Form Super Saiyan]" })
            {
                Assert.Contains(header, lines);
            }
            // Every non-base form's unlock entry must have its section written to the file.
            Assert.All(Fighters.All.SelectMany(f => f.forms.Skip(1)), f => Assert.Contains("[" + f.unlockMastery.Definition.Section + "]", lines));

            // A config of version 2 with an edit and an untouched old default: the next load keeps the edit and
            // pushes version 3's new default.
            string root = TempRoot();
            Directory.CreateDirectory(Path.Combine(root, "config"));
            // section is carried across lambda calls. This works because Select visits lines in
            // file order and ToArray forces the visit at once.
            string section = null;
            string[] edited = lines.Select(line =>
            {
                // A line starting with "[" is a section header and becomes the current section for
                // the lines that follow it.
                section = line.StartsWith("[") ? line : section;
                // Three edits: Base Max Ki is changed to 150, the version goes back to 2, and
                // Piccolo's Damage Bonus is set to 0.5. The last is the untouched old default that
                // version 3 replaces.
                return line == "Base Max Ki = 100" ? "Base Max Ki = 150"
                    : line == "Config Version = 3" ? "Config Version = 2"
                    : section == "[Piccolo - Form Potential Unleashed]" && line.StartsWith("Damage Bonus = ") ? "Damage Bonus = 0.5"
                    : line;
            }).ToArray();
            File.WriteAllLines(Path.Combine(root, "config", GohanPlugin.GUID + ".cfg"), edited);
            // Goku is spawned and waits one step in the edited root, so the migration runs on
            // load.
            string output = RunExample(root, "Goku wait:1");
            // The user's edit survives: maximum ki reads 150.
            Assert.Contains("ki 150/150", output);
            // Only Piccolo's old default counts as a changed default; the edited Base Max Ki is
            // left alone.
            Assert.Contains("1 changed default(s) applied", output);
            string after = File.ReadAllText(Path.Combine(root, "config", GohanPlugin.GUID + ".cfg"));
            Assert.Contains("Config Version = 3", after);
            Assert.Contains("Base Max Ki = 150", after);
            // The file text from Piccolo's form section onward.
            string piccolo = after.Substring(after.IndexOf("[Piccolo - Form Potential Unleashed]"));
            // The text is cut at the next "[", which is the next header, so the new default 0.8
            // must sit inside Piccolo's section.
            Assert.Contains("Damage Bonus = 0.8", piccolo.Substring(0, piccolo.IndexOf("[", 1)));
        }

        [Fact]
        public void OptionsRegisterWithTheLibraryAndNothingWithoutIt()
        {
            Field.Load();
            Assert.NotNull(ModSettingsManager.Description);
            Assert.NotNull(ModSettingsManager.Icon);
            // The registered options are compared by their config entries.
            var names = ModSettingsManager.Options.Select(o => o.ConfigEntry).ToList();
            Assert.Contains(GohanConfig.TransformKey, names);
            Assert.Contains(GohanConfig.ShowHitboxes, names);
            Assert.Contains(GohanConfig.KiRegen, names);
            foreach (FighterDef def in Fighters.All)
            {
                // Every non-base form's unlock entry is an option for every fighter.
                Assert.All(def.forms.Skip(1), f => Assert.Contains(f.unlockMastery, names));
            }

            // The count before the second try is the number that must stay unchanged.
            int count = ModSettingsManager.Options.Count;
            var info = Chainloader.PluginInfos["com.rune580.riskofoptions"];
            // Removing the library from BepInEx's plug-in table makes it look absent, so TryInit
            // must register nothing more.
            Chainloader.PluginInfos.Remove("com.rune580.riskofoptions");
            try
            {
                RiskOfOptionsCompat.TryInit();
                Assert.Equal(count, ModSettingsManager.Options.Count);
            }
            finally
            {
                // Restored in finally so the library looks present again to later tests.
                Chainloader.PluginInfos["com.rune580.riskofoptions"] = info;
            }
        }

        [Fact]
        public void CharacterSelectGridGetsAScrollBarAndTheWheelMovesOneRow()
        {
            Field.Load();
            // Character select is built in the lobby scene.
            StandIn.EnterScene("lobby");
            // The game's character-select bar: a grid of 3 rows of 4 icons' height holding 20 icons (5 rows).
            var barObject = new GameObject("CharacterSelectBar", typeof(RectTransform));
            var grid = new GameObject("IconContainer", typeof(RectTransform)).AddComponent<GridLayoutGroup>();
            grid.transform.SetParent(barObject.transform, false);
            // Each row takes 90 + 10 = 100. A height of 300 shows 3 rows, and a width of 400 fits
            // 4 icons (4 × 90 + 3 × 10 = 390).
            grid.cellSize = new Vector2(90f, 90f);
            grid.spacing = new Vector2(10f, 10f);
            ((RectTransform)grid.transform).sizeDelta = new Vector2(400f, 300f);
            for (int i = 0; i < 20; i++)
            {
                new GameObject("Icon" + i, typeof(RectTransform)).transform.SetParent(grid.transform, false);
            }
            // The controller is added after the grid is filled, then half a second passes for the
            // scroll to attach.
            var bar = barObject.AddComponent<CharacterSelectBarController>();
            bar.iconContainerGrid = grid;
            StandIn.Seconds(0.5f);

            // The scroll component sits on the grid or one of its parents, and holds the scroll
            // bar.
            var scroll = grid.GetComponentInParent<SurvivorGridScroll>();
            Assert.NotNull(scroll);
            // With 5 rows and 3 visible, the scroll bar must be shown.
            Assert.True(scroll.GetComponentInChildren<Scrollbar>().gameObject.activeSelf);
            // Index 12 is the first icon of the fourth row, which is hidden by zero scale while
            // rows 1 to 3 show.
            Assert.Equal(Vector3.zero, grid.transform.GetChild(12).localScale);
            // One notch of the wheel downward.
            StandIn.SetMouseScroll(new Vector2(0f, -1f));
            StandIn.Frame();
            // One notch moves the grid up by exactly one row pitch of 100.
            Assert.Equal(100f, ((RectTransform)grid.transform).anchoredPosition.y);
            // The first row is now hidden and the fourth row is shown.
            Assert.Equal(Vector3.zero, grid.transform.GetChild(0).localScale);
            Assert.Equal(Vector3.one, grid.transform.GetChild(12).localScale);
        }

        [Fact]
        public void TitleLineupPosesEachModelledFighterWhenOnAndIsNotBuiltWhenOff()
        {
            Field.Load();
            try
            {
                Host.Title(30);
                TitleLineup lineup = UnityEngine.Object.FindObjectOfType<TitleLineup>();
                // Describe gives "key:detail" parts joined by ", ". The keys must match
                // Fighters.All in order.
                Assert.Equal(Fighters.All.Select(f => f.key), lineup.Describe().Split(", ").Select(p => p.Split(':')[0]));
                // One CharacterModel per fighter, counting inactive objects too.
                Assert.Equal(Fighters.All.Count, lineup.GetComponentsInChildren<CharacterModel>(true).Length);
                GohanConfig.TitleLineup.Value = false;
                // The title is entered again with the option off, and then no lineup may exist.
                Host.Title(5);
                Assert.Null(UnityEngine.Object.FindObjectOfType<TitleLineup>());
            }
            finally
            {
                GohanConfig.TitleLineup.Value = true;
            }
        }

        [Fact]
        public void WithoutModelBundlesEachFighterKeepsTheLoaderModelAndLeavesTheLineup()
        {
            // The built example copied without its placeholder bundles, as when no art is installed.
            Field.Load();
            string bin = TempRoot();
            // Every fighter's bundle file plus the shared "dbzanims" bundle is left out.
            string[] bundles = Fighters.All.Select(f => f.bundleFile).Append("dbzanims").ToArray();
            // Only top-level files are copied, because GetFiles does not recurse.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => !bundles.Contains(Path.GetFileName(f))))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            }
            string output = RunExampleFrom(bin, TempRoot(), "title");
            // Every fighter logs its missing bundle and falls back to the loader's body.
            Assert.All(Fighters.All, f => Assert.Contains($"[{f.key}] Model bundle '{f.bundleFile}' not found; using stand-in body.", output));
            // The lineup line is empty: the label is followed straight by a newline.
            Assert.Contains("title lineup: \n", output);
        }

        [Fact]
        public void AnEmptyRunGetsItsItemsBackOnPopulateAndStaleMaskPoolsAreDropped()
        {
            Field.Load();
            // A rented mask must be sized to the item catalog.
            ItemMask mask = ItemMask.Rent();
            Assert.Equal(ItemCatalog.itemCount, mask.Count);
            // The mask is returned to the pool it was rented from.
            ItemMask.Return(mask);

            var runObject = new GameObject("Run");
            // The Run must survive the scene change below, or the scene load would destroy it.
            UnityEngine.Object.DontDestroyOnLoad(runObject);
            Run run = runObject.AddComponent<Run>();
            try
            {
                // One frame lets the Run fill its drop lists.
                StandIn.Frame();
                Assert.NotEmpty(run.availableTier1DropList);
                // Lists built from an empty mask, as when the run started before its masks were sized.
                run.availableItems = new ItemMask();
                run.BuildDropTable();
                Assert.Empty(run.availableTier1DropList);
                // Entering a stage must refill the lists.
                StandIn.EnterScene("golemplains");
                Assert.NotEmpty(run.availableTier1DropList);
            }
            finally
            {
                UnityEngine.Object.Destroy(runObject);
                // One more frame lets the destroy take effect before the next test.
                StandIn.Frame();
            }
        }

        [Fact]
        public void QuarantineSwitchesLoadOnlyTheAutotestOrTheNamedSteps()
        {
            // Vanilla mode with an autotest switch set.
            string vanilla = RunExample(TempRoot(), "", ("DBZ_VANILLA", "1"), ("DBZ_AUTOTEST", "x"));
            Assert.Contains("AUTOTEST enabled", vanilla);
            // The plug-in's "loaded." line must not appear, and every non-blank line must start
            // with "[".
            Assert.DoesNotContain("loaded.", vanilla);
            Assert.DoesNotContain(vanilla.Split('\n'), l => l.Trim().Length > 0 && !l.StartsWith("["));

            // DBZ_ONLY lists the steps to run, separated by commas, each step optionally naming a
            // fighter.
            string only = RunExample(TempRoot(), "", ("DBZ_VANILLA", "1"), ("DBZ_ONLY", "config,fighters,character Goku,language Goku"));
            // Everything after the last "loaded.", which is 7 characters long.
            string roster = only.Substring(only.LastIndexOf("loaded.") + 7);
            // Unindented non-blank lines are roster entries, and Goku must be the only one.
            Assert.Equal(new[] { "Goku" }, roster.Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0 && !l.StartsWith(" ")));
        }

        [Fact]
        public void AutotestTitleModeWritesItsReportIntoTheLoadersFolder()
        {
            string root = TempRoot();
            RunExample(root, "title", ("DBZ_AUTOTEST", "title"));
            // The report goes into dbz_autotest under the given root.
            string report = File.ReadAllText(Path.Combine(root, "dbz_autotest", "report.txt"));
            Assert.Contains("== title: camera Main Camera", report);
            Assert.Contains("lineup:", report);
            Assert.EndsWith("DONE\n", report);
            // Title mode also saves a screenshot named title_1.jpg.
            Assert.True(File.Exists(Path.Combine(root, "dbz_autotest", "title_1.jpg")));
        }

        [Fact]
        public void AutotestFighterModeRunsFromTheStartToItsReport()
        {
            string root = TempRoot();
            // Piccolo with one attack loop, on a title time of 9000.
            string output = RunExample(root, "title:9000", ("DBZ_AUTOTEST", "Piccolo"), ("DBZ_ATTACKLOOPS", "1"));
            string report = File.ReadAllText(Path.Combine(root, "dbz_autotest", "report.txt"));
            Assert.Contains("   arena: 0 m from spawn", report);
            // Every skill variant and each form's ultimate; all but the charge and the counter hit the dummy.
            string[] attacks = report.Split('\n').Where(l => l.StartsWith("   attack ")).ToArray();
            // The count comes from lines beginning "   attack ".
            Assert.Equal(14, attacks.Length);
            // The number inside the first brackets is the hit count. The name runs from character
            // 10, just past "   attack ", to the colon.
            var missed = attacks.Where(l => int.Parse(l.Split('[', ']')[1]) <= 0).Select(l => l.Substring(10, l.IndexOf(':') - 10));
            // Exactly these two miss, in this order.
            Assert.Equal(new[] { "PiccoloKiCharge", "PiccoloMysticCounter" }, missed);
            Assert.EndsWith("DONE\n", report);
            // The run ends back on the title, with a new lineup in front of its camera.
            Assert.Equal(10, output.Split('\n').Last(l => l.StartsWith("title lineup: ")).Split(", ").Length);
        }

        [Fact]
        public void AutotestReelModePlaysEachShotToItsReport()
        {
            string root = TempRoot();
            // Vegeta is reached by the body swap, after the reel has set the team's level.
            string script = Path.Combine(root, "reel.json");
            // Two fighters with one shot each: three LemurianMaster enemies at distance 8, aimed
            // at and then hit with a named skill.
            File.WriteAllText(script, @"{ ""fighters"": [
                { ""key"": ""Goku"", ""shots"": [ { ""id"": ""kame"", ""dur"": 2.4, ""enemies"": [ { ""master"": ""LemurianMaster"", ""count"": 3, ""dist"": 8, ""spread"": 20 } ],
                    ""act"": [ ""0.1 aim enemy"", ""0.2 skill GokuKamehameha 2.0"" ] } ] },
                { ""key"": ""Vegeta"", ""shots"": [ { ""id"": ""galick"", ""dur"": 2.4, ""enemies"": [ { ""master"": ""LemurianMaster"", ""count"": 3, ""dist"": 8, ""spread"": 20 } ],
                    ""act"": [ ""0.1 aim enemy"", ""0.2 skill VegetaGalickGun 2.0"" ] } ] } ] }");
            // Reel mode reads its script from DBZ_REEL.
            RunExample(root, "title:3000", ("DBZ_AUTOTEST", "reel"), ("DBZ_REEL", script));
            string report = File.ReadAllText(Path.Combine(root, "dbz_autotest", "report.txt"));
            // Each shot line is cut to the text that starts at "enemies".
            string[] shots = report.Split('\n').Where(l => l.StartsWith("   shot ")).Select(l => l.Substring(l.IndexOf("enemies"))).ToArray();
            // Both shots must bring down all three enemies.
            Assert.Equal(new[] { "enemies 3/3 down", "enemies 3/3 down" }, shots);
            Assert.EndsWith("DONE\n", report);

            // An unreadable script still ends the reel with its report.
            root = TempRoot();
            // The path names a file that is never written.
            RunExample(root, "title:600", ("DBZ_AUTOTEST", "reel"), ("DBZ_REEL", Path.Combine(root, "missing.json")));
            report = File.ReadAllText(Path.Combine(root, "dbz_autotest", "report.txt"));
            Assert.Contains("FAIL: reel script", report);
            Assert.EndsWith("DONE\n", report);
        }

        [Fact]
        public void ShowHitboxesDrawsTheWiresOfBlastsAndProjectilesOnlyWhenOn()
        {
            Play play = Field.Spawn("Goku");
            play.Run("secondary");
            // With the option off, no HitboxWire exists, counting inactive objects too.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<HitboxWire>(true));
            try
            {
                GohanConfig.ShowHitboxes.Value = true;
                // A fresh spawn after the option is turned on.
                play = Field.Spawn("Goku");
                play.Run("secondary");
                Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<HitboxWire>(true));
            }
            finally
            {
                // Restored to off in finally so later tests draw no wires.
                GohanConfig.ShowHitboxes.Value = false;
            }
        }
    }
}
