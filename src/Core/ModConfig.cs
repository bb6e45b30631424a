using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;

namespace PocketCart.Core
{
    // Settings language is independent of the game language. English, Korean and Japanese are all shipped, and
    // the choice can be changed later in REPOConfig. Changing it re-labels the existing entries, so it applies
    // at once without a restart.
    /// <summary>PocketCart's own settings, with keys and descriptions in English, Korean or Japanese.</summary>
    internal static class ModConfig
    {
        /// <summary>
        /// The section title is the same in every language, so it can be found whichever language
        /// is active.
        /// </summary>
        private const string LanguageSection = "Language / 언어 / 言語";
        private const string Cart = "Cart";
        private const string Protection = "Protection";

        // Names used before settings moved to one shared section per category.
        // Sections used by earlier versions. A value found under them is carried over.
        private const string OldCart = "Cart / 카트";
        private const string OldProtection = "Protection / 보호";

        /// <summary>
        /// This order sets the index into every L(...) triple: 0 English, 1 Korean, 2 Japanese.
        /// </summary>
        private static readonly string[] Languages = { "English", "한국어", "日本語" };

        internal static ConfigEntry<string> Language;
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Bumped on every Enabled change, so a reader comparing against a stored value notices a
        /// toggle even when it was switched off and on again.
        /// </summary>
        private static int _activationRevision;
        internal static ConfigEntry<bool> KillEnemiesInCart;
        internal static ConfigEntry<bool> RescueCarts;
        internal static ConfigEntry<bool> ReturnLeaverItems;
        private static LiveConfigReload _reload;

        private static ConfigFile _file;
        private static Dictionary<ConfigDefinition, string> _saved;

        // Index of the language the keys and descriptions are currently written in.
        private static int _lang;

        private sealed class Named
        {
            internal ConfigEntryBase Entry;
            internal string Section;
            internal string[] Keys;
            internal string[] Text;
        }

        private static readonly List<Named> Localized = new List<Named>();
        // Replacing an entry's definition and description goes through private members. Where any of them is
        // missing the re-labelling is skipped instead of failing.
        private static readonly PropertyInfo EntriesProperty = typeof(ConfigFile).GetProperty("Entries", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Definition and Description are written through their backing fields. If either lookup
        /// fails, ApplyLanguage does nothing.
        /// </summary>
        private static readonly FieldInfo DefinitionField = typeof(ConfigEntryBase).GetField("<Definition>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo DescriptionField = typeof(ConfigEntryBase).GetField("<Description>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static bool On => Enabled != null && Enabled.Value;
        internal static int ActivationRevision => Volatile.Read(ref _activationRevision);

        /// <summary>Game-thread reload poll; call once per frame.</summary>
        internal static void TickReload(float now) => _reload?.Tick(now);

        // Binds every setting under the chosen language's name and carries over a value saved under another
        // language's name or an older section.
        internal static void Bind(ConfigFile cfg)
        {
            _file = cfg;

            // Keys this file already holds, remembered before binding so a setting's
            // value saved under a foreign language's key can still seed its new key.
            var orphaned = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);
            // Values read from the file that no bound setting has claimed yet. If the property
            // cannot be read this is null, and no old value is carried over.
            // Values in the file that no entry is bound to yet. The property is reached reflectively, so a
            // BepInEx that renames it only loses the carrying over.
            _saved = orphaned?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
            BindAll(cfg);

            // Written once, with every setting under its current key.
            cfg.Save();

            // A language change renames and re-describes the bound settings.
            // Re-label the existing entries in place instead of rebinding them.
            Language.SettingChanged += (_, __) => ApplyLanguage();
            // Incremented atomically because ActivationRevision is read with Volatile, possibly
            // from another thread.
            Enabled.SettingChanged += (_, __) => Interlocked.Increment(ref _activationRevision);

            // A reload that switched the language mid-file leaves the lines after it, under the old
            // keys, as orphans; they are carried over and dropped as at load, and only then saved.
            cfg.ConfigReloaded += (_, __) =>
            {
                int left = _saved?.Count ?? 0;
                BindAll(cfg);
                if (_saved != null && _saved.Count < left)
                {
                    cfg.Save();
                }
            };

            // Picks up edits made to the file while the game runs.
            _reload = new LiveConfigReload(cfg, ex => Plugin.Log.LogWarning("Config reload postponed: " + ex.Message));
        }

        private static void BindAll(ConfigFile cfg)
        {
            // This makes Bind repeatable without duplicate entries in the re-label list.
            Localized.Clear();

            // Nothing is written while the settings are bound; the file is saved once afterwards.
            bool autoSave = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            try
            {
                // The language key stays fixed in all three languages, so it is never re-labelled and
                // always found.
                Language = cfg.Bind(LanguageSection, "Language", Languages[0],
                    new ConfigDescription("Language of these settings. Applied at once; reopen the REPOConfig mod list to see it. / 설정 언어입니다. 바로 적용되며, REPOConfig 모드 목록을 다시 열면 보입니다. / 設定の言語です。すぐに反映され、REPOConfigのMOD一覧を開き直すと表示されます。", new AcceptableValueList<string>(Languages)));
                // A saved language that is not in the list falls back to index 0 (English) instead
                // of -1.
                _lang = Math.Max(0, Array.IndexOf(Languages, Language.Value));
                // Bind reads _lang, so _lang must be set first.
                Enabled = Bind("PocketCart", L("Enabled", "포켓 카트 사용", "ポケットカートを有効化"), true,
                    L("Enable all Pocket Cart features. Applied live. Off pauses collection, enemy killing, rescue, item return and cosmetic priority. Already stored money and boxes remain safe and saleable.",
                        "PocketCart 전체 기능을 사용합니다. 즉시 적용됩니다. 끄면 수집·몬스터 처리·구조·아이템 회수·코스메틱 우선 추출을 중단합니다. 이미 보관한 돈과 박스는 유지되며 판매할 수 있습니다.",
                        "PocketCartの全機能を使用します。即時反映。オフにすると回収・敵の処理・救出・退出者のアイテム回収・コスメ優先抽出を停止します。保管済みのお金と箱は安全に保持され、抽出できます。"));
                KillEnemiesInCart = Bind(Cart, L("Kill Enemies In Cart", "카트 몬스터 즉사", "カート内の敵を即死"), true,
                    L("Enemies that get into a cart die instantly. Host only, applied live.",
                        "카트에 들어온 몬스터를 즉사시킵니다. 호스트 설정, 즉시 적용.",
                        "カートに入った敵を即死させます。ホスト設定、即時反映。"),
                    Old(OldCart, "KillEnemiesInCart"));
                RescueCarts = Bind(Protection, L("Rescue Carts", "카트 파괴 방지", "カート破壊防止"), true,
                    L("Carts and vehicles that would be destroyed or lost (extraction point, pit, water, falling out of the map) go back to the truck. Not in the shop. Host only. RepoLateJoin's setting wins if installed.",
                        "추출구·구덩이·물·맵 밖 추락 등으로 부서지거나 잃어버릴 카트와 탈것을 트럭으로 되돌립니다. 상점 제외. 호스트 설정. RepoLateJoin이 있으면 그쪽 설정을 따릅니다.",
                        "抽出口・穴・水・マップ外への落下などで壊れたり失われたりするカートと乗り物をトラックに戻します。ショップを除く。ホスト設定。RepoLateJoinがあればそちらの設定に従います。"),
                    Old(OldProtection, "RescueCarts"));
                ReturnLeaverItems = Bind(Protection, L("Return Leaver Items", "나간 플레이어 아이템 회수", "退出者のアイテムを回収"), true,
                    L("Items in the inventory of a player who leaves are dropped in the truck instead of staying invisible. Not in the shop. Host only. RepoLateJoin's setting wins if installed.",
                        "나간 플레이어의 인벤토리 아이템을 보이지 않게 남기지 않고 트럭에 떨어뜨립니다. 상점 제외. 호스트 설정. RepoLateJoin이 있으면 그쪽 설정을 따릅니다.",
                        "退出したプレイヤーのインベントリのアイテムを、見えないまま残さずトラックに落とします。ショップを除く。ホスト設定。RepoLateJoinがあればそちらの設定に従います。"),
                    Old(OldProtection, "ReturnLeaverItems"));
            }
            finally
            {
                // Restored even if a Bind throws, so later changes are saved as before.
                cfg.SaveOnConfigSet = autoSave;
            }
        }

        // Moves every localized setting to its key and description in the chosen language.
        private static void ApplyLanguage()
        {
            // Falls back to English in the same way as Bind.
            int lang = Math.Max(0, Array.IndexOf(Languages, Language.Value));
            var entries = EntriesProperty?.GetValue(_file) as Dictionary<ConfigDefinition, ConfigEntryBase>;
            // Returns when the language is unchanged, or when the reflection lookups failed. In
            // that case the keys stay in the old language.
            // When the private members are missing, the language value still changes but the labels
            // stay as they are.
            if (lang == _lang || entries == null || DefinitionField == null || DescriptionField == null)
            {
                return;
            }

            _lang = lang;
            foreach (var item in Localized)
            {
                var key = new ConfigDefinition(item.Section, item.Keys[lang]);
                var description = item.Entry.Description;
                // The entry is removed under its old definition before that definition is
                // overwritten; otherwise the dictionary would keep the stale key.
                entries.Remove(item.Entry.Definition);
                DefinitionField.SetValue(item.Entry, key);
                // Acceptable values and tags are carried over; only the text changes.
                DescriptionField.SetValue(item.Entry, new ConfigDescription(item.Text[lang], description.AcceptableValues, description.Tags));
                entries[key] = item.Entry;
            }

            // Saved so the file holds the new keys. Values are unchanged; only their names move.
            _file.Save();
            Plugin.Log.LogInfo("Settings language: " + Languages[lang] + ".");
        }

        /// <summary>
        /// The order must match Languages: English, Korean, Japanese.
        /// </summary>
        private static string[] L(string english, string korean, string japanese) => new[] { english, korean, japanese };

        // Builds definitions for the given keys in one section.
        private static ConfigDefinition[] Old(string section, params string[] keys)
        {
            var definitions = new ConfigDefinition[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                definitions[i] = new ConfigDefinition(section, keys[i]);
            }

            return definitions;
        }

        private static ConfigEntry<T> Bind<T>(string section, string[] keys, T value, string[] text, params ConfigDefinition[] before)
        {
            var key = new ConfigDefinition(section, keys[_lang]);
            // True when the file already has a value under the current language's key. That value
            // wins over any alias.
            // This is checked before the loop below removes entries from _saved.
            bool migrated = _saved != null && _saved.ContainsKey(key);

            // This setting's keys in every language first, then its older keys.
            // Every name the file may hold this entry under: each language's key, then the older ones.
            // The first saved value found is carried over; all of them are dropped from the file.
            var alias = new List<ConfigDefinition>(Old(section, keys));
            alias.AddRange(before);
            string orphan = null;
            // Each alias found is dropped from the leftover entries. The first one found, in list
            // order (other languages, then older keys), supplies the value.
            foreach (var definition in alias)
            {
                // The current name is skipped so its own saved value is not dropped from the file.
                if (!definition.Equals(key) && _saved != null && _saved.TryGetValue(definition, out string savedText))
                {
                    // The first match wins. Language keys are tried before the older section names.
                    orphan ??= savedText;
                    _saved.Remove(definition);
                }
            }

            // Bound with the current language's text. Localized keeps all three texts so
            // ApplyLanguage can switch later.
            var entry = _file.Bind(key, value, new ConfigDescription(text[_lang]));

            // A value saved under another key seeds the new key unless it already has its own.
            // A value already saved under the current name takes precedence over a carried one.
            if (!migrated && orphan != null)
            {
                // SetSerializedValue parses the saved text as this setting's type.
                entry.SetSerializedValue(orphan);
            }

            Localized.Add(new Named { Entry = entry, Section = section, Keys = keys, Text = text });
            return entry;
        }
    }
}
