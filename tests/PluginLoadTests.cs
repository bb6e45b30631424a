/*
 * Checks, through the shared Host harness, that loading the plug-in writes its settings file,
 * binds ModConfig to the plug-in's own ConfigFile and logs an "Installed - " line for each Harmony
 * patch target. It also checks that the runner survives a single-mode scene load and still applies
 * edits to the file.
 */
using System.IO;
using PocketCart.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PocketCart.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void LoadBindsSettingsInstallsEveryPatchAndKeepsPollingAcrossSceneLoads()
        {
            Plugin plugin = Host.Plugin;

            Assert.True(File.Exists(Host.ConfigPath));
            Assert.Same(plugin.Config, ModConfig.Enabled.ConfigFile);
            foreach (string patch in new[] { "ValueScreen.UpdateValue", "PhysGrabCart.Start", "PhysGrabObjectImpactDetector.DestroyObject", "NetworkManager.OnPlayerLeftRoom" })
            {
                Assert.Contains("Installed - ", Line(patch));
            }
            Assert.Contains("Pocket Cart 2.2.0 ready", Host.LoadOutput);

            // The runner outlives a scene load and still polls the settings file.
            SceneManager.LoadScene("Level - Other", LoadSceneMode.Single);
            Assert.True(Plugin.Runner);
            string text = File.ReadAllText(Host.ConfigPath).Replace("Enabled = true", "Enabled = false");
            File.WriteAllText(Host.ConfigPath, text);
            // 1.2 s leaves room for the two half-second polls that a file edit needs before the
            // reload takes it.
            Host.Run(1.2f);
            Assert.False(ModConfig.Enabled.Value);
            // Restores the shared setting so that later tests start enabled.
            ModConfig.Enabled.Value = true;
        }

        private static string Line(string patch)
        {
            foreach (string line in Host.LoadOutput.Split('\n'))
            {
                if (line.Contains(patch)) return line;
            }
            // With no matching line, the empty result makes the Contains check above fail.
            return "";
        }
    }
}
