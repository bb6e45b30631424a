using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace PocketCart.Core;

// Settings language is independent of the game language. English, Korean and Japanese are all shipped, and
// the choice can be changed later in REPOConfig. Changing it re-labels the existing entries, so it applies
// at once without a restart.
internal static class ModConfig
{
    internal static ConfigEntry<string> Language;
    internal static ConfigEntry<bool> KillEnemiesInCart;
    internal static ConfigEntry<bool> RescueCarts;
    internal static ConfigEntry<bool> ReturnLeaverItems;

    private const string LanguageSection = "Language / 언어 / 言語";
    private const string Cart = "Cart";
    private const string Protection = "Protection";

    // Sections used by earlier versions. A value found under them is carried over.
    private const string OldCart = "Cart / 카트";
    private const string OldProtection = "Protection / 보호";

    private static ConfigFile _file;
    private static Dictionary<ConfigDefinition, string> _saved;
    private static int _lang;

    // Binds every setting under the chosen language's name and carries over a value saved under another
    // language's name or an older section.
    internal static void Bind(ConfigFile cfg)
    {
        _file = cfg;
        // This makes Bind repeatable without duplicate entries in the re-label list.
        Localized.Clear();

        // Values in the file that no entry is bound to yet. The property is reached reflectively, so a
        // BepInEx that renames it only loses the carrying over.
        _saved = typeof(ConfigFile)
            .GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;

        // Saving is switched off while binding so the file is written once afterwards.
        bool saveOnSet = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;

        try
        {
            // The language key stays fixed in all three languages, so it is never re-labelled and
            // always found.
            Language = cfg.Bind(LanguageSection, "Language", Languages[0], new ConfigDescription(
                "Language of these settings. Applied at once; reopen the REPOConfig mod list to see it. / 설정 언어입니다. 바로 적용되며, REPOConfig 모드 목록을 다시 열면 보입니다. / 設定の言語です。すぐに反映され、REPOConfigのMOD一覧を開き直すと表示されます。",
                new AcceptableValueList<string>(Languages)));

            // An unknown saved value gives an index of -1, which falls back to English (0).
            _lang = Math.Max(0, Array.IndexOf(Languages, Language.Value));

            // Bind reads _lang, so _lang must be set first.
            KillEnemiesInCart = Bind(Cart, L("Kill Enemies In Cart", "카트 몬스터 즉사", "カート内の敵を即死"), true,
                L("Enemies that get into a cart die instantly. Host only, applied live.", "카트에 들어온 몬스터를 즉사시킵니다. 호스트 설정, 즉시 적용.", "カートに入った敵を即死させます。ホスト設定、即時反映。"),
                Old(OldCart, "KillEnemiesInCart"));

            RescueCarts = Bind(Protection, L("Rescue Carts", "카트 파괴 방지", "カート破壊防止"), true,
                L("Carts and vehicles that would be destroyed or lost (extraction point, pit, water, falling out of the map) go back to the truck. Not in the shop. Host only. RepoLateJoin's setting wins if installed.", "추출구·구덩이·물·맵 밖 추락 등으로 부서지거나 잃어버릴 카트와 탈것을 트럭으로 되돌립니다. 상점 제외. 호스트 설정. RepoLateJoin이 있으면 그쪽 설정을 따릅니다.", "抽出口・穴・水・マップ外への落下などで壊れたり失われたりするカートと乗り物をトラックに戻します。ショップを除く。ホスト設定。RepoLateJoinがあればそちらの設定に従います。"),
                Old(OldProtection, "RescueCarts"));

            ReturnLeaverItems = Bind(Protection, L("Return Leaver Items", "나간 플레이어 아이템 회수", "退出者のアイテムを回収"), true,
                L("Items in the inventory of a player who leaves are dropped in the truck instead of staying invisible. Not in the shop. Host only. RepoLateJoin's setting wins if installed.", "나간 플레이어의 인벤토리 아이템을 보이지 않게 남기지 않고 트럭에 떨어뜨립니다. 상점 제외. 호스트 설정. RepoLateJoin이 있으면 그쪽 설정을 따릅니다.", "退出したプレイヤーのインベントリのアイテムを、見えないまま残さずトラックに落とします。ショップを除く。ホスト設定。RepoLateJoinがあればそちらの設定に従います。"),
                Old(OldProtection, "ReturnLeaverItems"));
        }
        finally
        {
            // Restored in finally, so a failed bind cannot leave autosave switched off.
            cfg.SaveOnConfigSet = saveOnSet;
        }

        cfg.Save();

        // Re-label the existing entries in place instead of rebinding them.
        Language.SettingChanged += (_, _) => ApplyLanguage();
    }

    private static void ApplyLanguage()
    {
        int chosen = Math.Max(0, Array.IndexOf(Languages, Language.Value));
        var entries = EntriesProperty?.GetValue(_file)
            as Dictionary<ConfigDefinition, ConfigEntryBase>;

        // When the private members are missing, the language value still changes but the labels
        // stay as they are.
        if (chosen == _lang || entries == null || DefinitionField == null || DescriptionField == null)
            return;

        _lang = chosen;

        foreach (Named named in Localized)
        {
            var next = new ConfigDefinition(named.Section, named.Keys[chosen]);
            ConfigDescription description = named.Entry.Description;

            // The entry is removed under its old key before the definition is changed. Otherwise
            // the dictionary would hold a stale key.
            entries.Remove(named.Entry.Definition);
            DefinitionField.SetValue(named.Entry, next);
            DescriptionField.SetValue(named.Entry, new ConfigDescription(named.Text[chosen],
                description.AcceptableValues, description.Tags));
            entries[next] = named.Entry;
        }

        _file.Save();
        Plugin.Log.LogInfo($"Settings language: {Languages[chosen]}.");
    }

    /// <summary>
    /// The order must match Languages: English, Korean, Japanese.
    /// </summary>
    private static string[] L(string english, string korean, string japanese) => new[] { english, korean, japanese };

    // Builds definitions for the given keys in one section.
    private static ConfigDefinition[] Old(string section, params string[] keys)
    {
        var result = new ConfigDefinition[keys.Length];
        for (int i = 0; i < keys.Length; i++)
            result[i] = new ConfigDefinition(section, keys[i]);

        return result;
    }

    private static ConfigEntry<T> Bind<T>(string section, string[] keys, T value, string[] text, params ConfigDefinition[] before)
    {
        var definition = new ConfigDefinition(section, keys[_lang]);
        // This is checked before the loop below removes entries from _saved.
        bool kept = _saved != null && _saved.ContainsKey(definition);

        // Every name the file may hold this entry under: each language's key, then the older ones.
        // The first saved value found is carried over; all of them are dropped from the file.
        var candidates = new List<ConfigDefinition>(Old(section, keys));
        candidates.AddRange(before);

        string carried = null;
        foreach (ConfigDefinition old in candidates)
        {
            // The current name is skipped so its own saved value is not dropped from the file.
            if (old.Equals(definition) || _saved == null || !_saved.TryGetValue(old, out string raw))
                continue;

            // The first match wins. Language keys are tried before the older section names.
            carried ??= raw;
            _saved.Remove(old);
        }

        // A value already saved under the current name takes precedence over a carried one.
        ConfigEntry<T> entry = _file.Bind(definition, value, new ConfigDescription(text[_lang]));
        if (!kept && carried != null)
            entry.SetSerializedValue(carried);

        Localized.Add(new Named { Entry = entry, Section = section, Keys = keys, Text = text });
        return entry;
    }

    private static readonly string[] Languages = { "English", "한국어", "日本語" };

    // Replacing an entry's definition and description goes through private members. Where any of them is
    // missing the re-labelling is skipped instead of failing.
    private static readonly PropertyInfo EntriesProperty = typeof(ConfigFile).GetProperty("Entries", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo DefinitionField = typeof(ConfigEntryBase).GetField("<Definition>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo DescriptionField = typeof(ConfigEntryBase).GetField("<Description>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly List<Named> Localized = new List<Named>();

    private sealed class Named
    {
        internal ConfigEntryBase Entry;
        internal string Section;
        internal string[] Keys;
        internal string[] Text;
    }
}
