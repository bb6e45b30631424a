/*
 * Checks the plug-in's settings file and its live behaviour: the layout written on first load, the
 * carry-over of values from older keys and sections, key binding in the saved language, rebinding
 * on a live language change, and the polling reload. Tests that need a fresh load run through
 * Isolated.Run over a prepared file. A Harmony postfix counts ConfigFile.Save calls. Tests that
 * change shared settings restore them at the end.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using PocketCart.Core;
using UnityEngine;
using Xunit;

namespace PocketCart.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Incremented by the Saved postfix; the first load must save exactly once.
        /// </summary>
        private static int _saves;

        [Fact]
        public void FirstLoadWritesEverySettingOnceUnderItsEnglishKeyWithItsDescription() =>
            Isolated.Run(typeof(SettingsTests), nameof(FirstLoad));

        private static void FirstLoad()
        {
            new Harmony("tests.saves").Patch(AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Save)),
                postfix: new HarmonyMethod(typeof(SettingsTests), nameof(Saved)));
            _ = Host.Plugin;
            Assert.Equal(1, _saves);
            string text = File.ReadAllText(Host.ConfigPath);
            // Each search starts where the previous part was found, so every section, description
            // and key must appear in this order.
            int at = 0;
            foreach (string part in new[] { "[Language / 언어 / 言語]", "Language of these", "Language = English", "[PocketCart]",
                "Enable all Pocket", "Enabled = true", "[Cart]", "Enemies that get", "Kill Enemies In Cart = true",
                "[Protection]", "Carts and vehicles", "Rescue Carts = true", "Items in the inventory", "Return Leaver Items = true" })
            {
                at = text.IndexOf(part, at);
                Assert.True(at >= 0, part + " missing or out of order in\n" + text);
            }
        }

        private static void Saved() => _saves++;

        [Fact]
        public void OldValuesCarryOverInCodeOrderUnlessTheCurrentKeyHasOneAndOldKeysAreDropped() =>
            Isolated.Run(typeof(SettingsTests), nameof(OldValues));

        private static void OldValues()
        {
            // An unknown language reads as English; a current key's value beats both aliases, a
            // Japanese key beats an old section's.
            string text = Load("[Language / 언어 / 言語]\nLanguage = Klingon\n[PocketCart]\n포켓 카트 사용 = false\n[Cart / 카트]\nKillEnemiesInCart = false\n" +
                "[Protection]\nReturn Leaver Items = false\n나간 플레이어 아이템 회수 = true\nカート破壊防止 = false\n" +
                "[Protection / 보호]\nRescueCarts = true\nReturnLeaverItems = true\n");
            Assert.Equal("Enabled", ModConfig.Enabled.Definition.Key);
            Assert.False(ModConfig.Enabled.Value);
            Assert.False(ModConfig.KillEnemiesInCart.Value);
            Assert.False(ModConfig.RescueCarts.Value);
            Assert.False(ModConfig.ReturnLeaverItems.Value);
            Assert.Contains("Kill Enemies In Cart = false", text);
            // After the load only the current English keys remain in the file.
            foreach (string old in new[] { "카트", "보호", "나간", "カート", "KillEnemiesInCart", "RescueCarts", "ReturnLeaverItems" })
            {
                Assert.DoesNotContain(old, text);
            }
        }

        [Fact]
        public void SavedLanguageBindsItsKeysAtLoadAndALiveEditOfItMovesAndSavesThem() =>
            Isolated.Run(typeof(SettingsTests), nameof(SavedLanguage));

        private static void SavedLanguage()
        {
            // The English key for Enabled is read at load and rewritten under the Japanese key of
            // the saved language.
            string text = Load("[Language / 언어 / 言語]\nLanguage = 日本語\n[PocketCart]\nEnabled = false\n");
            Assert.Equal("ポケットカートを有効化", ModConfig.Enabled.Definition.Key);
            Assert.StartsWith("PocketCartの全機能", ModConfig.Enabled.Description.Description);
            Assert.Contains("ポケットカートを有効化 = false", text);

            // A value changed in the same save as the language is read under its old key, which
            // leaves the file; a switch back moves them again, and a later save and reload change nothing.
            text = Edit(text.Replace("日本語", "English").Replace("カート破壊防止 = true", "カート破壊防止 = false"));
            Assert.False(ModConfig.Enabled.Value || ModConfig.RescueCarts.Value);
            Assert.Contains("Enabled = false", text);
            Assert.Contains("Rescue Carts = false", text);
            // Five " = " lines are Language plus the four settings, so no duplicate or stale key
            // is left.
            Assert.Equal(5, Regex.Matches(text, " = ").Count);
            text = Edit(text.Replace("English", "日本語"));
            Assert.Contains("カート破壊防止 = false", text);
            Assert.Equal(5, Regex.Matches(text, " = ").Count);
            ModConfig.Enabled.Value = true;
            // Setting the value saved the file, and reloading that saved file must neither add
            // keys nor undo the change.
            Assert.Equal(5, Regex.Matches(Edit(File.ReadAllText(Host.ConfigPath)), " = ").Count);
            Assert.True(ModConfig.Enabled.Value);
            Assert.False(ModConfig.RescueCarts.Value);
        }

        /// <summary>Saves the file as an editor would and lets the live reload take it; returns the file after.</summary>
        private static string Edit(string text)
        {
            File.WriteAllText(Host.ConfigPath, text);
            // Two frames 0.6 s apart give the two polls that a new stamp must survive before it is
            // applied.
            Engine.Frame(0.6f);
            Engine.Frame(0.6f);
            return File.ReadAllText(Host.ConfigPath);
        }

        /// <summary>Loads the plug-in over a file an older version saved; returns the file after the load.</summary>
        private static string Load(string old)
        {
            // The config directory may not exist yet in a fresh isolated run.
            Directory.CreateDirectory(Path.GetDirectoryName(Host.ConfigPath));
            File.WriteAllText(Host.ConfigPath, old);
            // Adding the Plugin component is what triggers its load over the prepared file.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            return File.ReadAllText(Host.ConfigPath);
        }

        [Fact]
        public void LanguageSwitchMovesEverySettingToItsKeyAndDescriptionAndSaves()
        {
            Host.Level();
            try
            {
                ModConfig.Enabled.Value = false;
                ModConfig.Language.Value = "한국어";
                // The change moves the section and key, and the rewritten file holds the value
                // only under the new Korean key.
                Assert.Equal(new ConfigDefinition("PocketCart", "포켓 카트 사용"), ModConfig.Enabled.Definition);
                Assert.Equal("나간 플레이어 아이템 회수", ModConfig.ReturnLeaverItems.Definition.Key);
                Assert.StartsWith("나간 플레이어의", ModConfig.ReturnLeaverItems.Description.Description);
                string text = File.ReadAllText(Host.ConfigPath);
                Assert.Single(Regex.Matches(text, "포켓 카트 사용 = false"));
                Assert.DoesNotContain("Enabled", text);

                // An unknown language name rebinds to the English keys and descriptions.
                ModConfig.Language.Value = "Klingon";
                Assert.Equal("Enabled", ModConfig.Enabled.Definition.Key);
                Assert.StartsWith("Enable all", ModConfig.Enabled.Description.Description);
            }
            finally
            {
                ModConfig.Language.Value = "English";
                ModConfig.Enabled.Value = true;
            }
        }

        [Fact]
        public void FileEditTakesEffectOnceItsStampHeldOverTwoPollsHalfASecondApartAndWritesNothingBack()
        {
            Host.Level();
            string text = File.ReadAllText(Host.ConfigPath).Replace("Rescue Carts = true", "Rescue Carts = false");
            File.WriteAllText(Host.ConfigPath, text);
            Engine.Frame(0.6f);
            // The second write changes the stamp between polls, so the first sighting no longer
            // counts.
            File.WriteAllText(Host.ConfigPath, text += "# still writing\n");
            Engine.Frame(0.6f);
            Engine.Frame(0.3f);
            // 1.5 s after the first write, the new stamp has not yet held over two polls, so the
            // old value stands; the next 0.3 s completes them.
            Assert.True(ModConfig.RescueCarts.Value);
            Engine.Frame(0.3f);
            Assert.False(ModConfig.RescueCarts.Value);
            // Applying the edit must not rewrite the file, or the trailing line would be lost.
            Assert.Equal(text, File.ReadAllText(Host.ConfigPath));
            ModConfig.RescueCarts.Value = true;
        }

        [Fact]
        public void ReloadSkipsAMissingFileAndWarnsOnceWhileTheFileCannotBeRead()
        {
            Host.Level();
            string text = File.ReadAllText(Host.ConfigPath);
            File.Delete(Host.ConfigPath);
            Host.TakeLog();
            Engine.Frame(0.6f);
            Engine.Frame(0.6f);
            // A missing file is skipped silently.
            Assert.DoesNotContain("postponed", Host.TakeLog());
            // FileShare.None blocks readers for four polls, yet only one postponed warning may be
            // logged.
            using (var held = new FileStream(Host.ConfigPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                held.Write(Encoding.UTF8.GetBytes(text + "\n"));
                held.Flush();
                for (int i = 0; i < 4; i++) Engine.Frame(0.6f);
            }
            Assert.Single(Regex.Matches(Host.TakeLog(), "Config reload postponed"));
        }

        [Fact]
        public void EnabledOffPausesCollectionAndEnemyKillingAndEveryChangeBumpsTheRevision()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart();
            ValuableObject valuable = Host.Valuable(100f);
            var health = Host.Body<EnemyHealth>("Enemy", Vector3.zero);
            health.gameObject.AddComponent<Enemy>();
            // Every change of Enabled must bump this counter by one, whether the setting is turned
            // off or back on.
            int revision = ModConfig.ActivationRevision;
            ModConfig.Enabled.Value = false;
            // While disabled, the cart neither collects the valuable nor kills the enemy dropped
            // into it.
            Host.Drop(cart, valuable);
            Host.Drop(cart, health);
            Host.Run(1f);
            Assert.True(valuable);
            Assert.False(Host.Field<EnemyHealth, bool>(health, "dead"));

            Assert.Equal(revision + 1, ModConfig.ActivationRevision);
            ModConfig.Enabled.Value = true;
            Assert.Equal(revision + 2, ModConfig.ActivationRevision);
        }
    }
}
