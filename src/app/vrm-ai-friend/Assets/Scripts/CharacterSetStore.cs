/*
 * Persists character sets in one JSON file under the app's persistent data folder using Unity's
 * JsonUtility. The built-in set is never stored as a record; it is rebuilt on each request from
 * other stores' backups plus the builtin* fields. Presets come from CharacterSetPresetCatalog
 * unless an entry in presetOverrides replaces them, and user-created sets live in userSets. Each
 * public operation rereads and migrates the file through LoadData, and operations that change data
 * rewrite it whole through SaveData, so nothing is cached between calls. Callers get clones, and
 * edits to the selected set reach storage through PersistEditableSet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// キャラクターセットの永続化と取り込み。
/// ユーザーデータは <see cref="Application.persistentDataPath"/> に保存し、ビルド入れ替えで消えません。
/// </summary>
public static class CharacterSetStore
{
    /// <summary>
    /// GetFilePath joins this name with Application.persistentDataPath, and LoadData and SaveData
    /// both use that path. A failed read leaves a copy next to it with ".bak" appended.
    /// </summary>
    private const string FileName = "character_sets.json";
    /// <summary>
    /// Every save writes this schema version. LoadData runs MigrateFromLegacyV1 only for files
    /// whose stored version is below this value.
    /// </summary>
    private const int SettingsVersion = 3;

    /// <summary>既存の「アイ」ビルトインセット（ID は将来の JSON と一致）。</summary>
    public const string BuiltinSetId = "builtin-default";

    /// <summary>
    /// Used as the AI name when the backed-up name is blank or the placeholder.
    /// TryFindByDisplayName also matches it exactly, after trimming the query, to return the
    /// built-in set.
    /// </summary>
    public const string BuiltinSetDisplayName = "アイ";

    /// <summary>
    /// Values for CharacterSet.appearanceKind: "bundled" selects the model at
    /// bundledVrmRelativePath and "hub" selects the one named by hubModelId. TryGetSet and
    /// TryUpdateSelectedUserSetAppearance compare them ignoring case.
    /// </summary>
    public const string AppearanceBundled = "bundled";
    public const string AppearanceHub = "hub";

    /// <summary>
    /// No caching, so each LoadData or SaveData call resolves the path again.
    /// </summary>
    public static string GetFilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }

    /// <summary>
    /// A protected id is the built-in id in any letter case, or any id the catalog reports as a
    /// preset. UpsertUserSet and DeleteUserSet refuse such ids, and user-set listing and rewriting
    /// skip them.
    /// </summary>
    public static bool IsProtectedSetId(string setId)
    {
        return string.Equals(setId, BuiltinSetId, StringComparison.OrdinalIgnoreCase)
               || CharacterSetPresetCatalog.IsPresetId(setId);
    }

    /// <summary>
    /// Serializable record of one character: appearance, voice, persona, talk settings and feature
    /// flags. Callers receive copies made by CloneSet, so changing a returned set has no effect
    /// until it is passed back to an upsert or update method.
    /// </summary>
    [Serializable]
    public class CharacterSet
    {
        public string id;
        public string displayName;
        public bool isBuiltin;
        public bool isPreset;
        /// <summary>
        /// Either AppearanceBundled or AppearanceHub. For presets, TryGetSet treats an empty value
        /// as bundled.
        /// </summary>
        public string appearanceKind = AppearanceBundled;
        public string hubModelId = string.Empty;
        public string bundledVrmRelativePath = string.Empty;
        public string speakerName = string.Empty;
        public string styleName = string.Empty;
        /// <summary>
        /// Goes together with speakerName and styleName. When no voice backup exists,
        /// CreateBuiltinSet leaves those two empty and this at zero.
        /// </summary>
        public int styleId;
        public float speedScale = 1f;
        public string liveVoiceName = string.Empty;
        public string userName = "未設定";
        public string aiName = "未設定";
        public string aiGender = "女性";
        public int aiAge = 17;
        public string otherInstructions = string.Empty;
        /// <summary>
        /// CloneSet copies this object field by field, so a stored set never shares it with a
        /// caller.
        /// </summary>
        public CharacterConfigStore.PersonalityData personality = new CharacterConfigStore.PersonalityData();
        public string systemInstruction = string.Empty;
        /// <summary>
        /// Stored as the API string form. CloneSet, through NormalizeSituationModeApi, replaces any
        /// value that fails to parse with the Chat value.
        /// </summary>
        public string situationMode = SituationModeInfo.ToApiValue(SituationMode.Chat);
        /// <summary>
        /// May be null or of any length in the file. Every clone runs it through
        /// NormalizePresetTopics, which returns an array of the default length.
        /// </summary>
        public bool[] presetTopicEnabled;
        public string customTopicsText = string.Empty;
        /// <summary>
        /// When cloned, a value of zero or below is replaced by the ProactiveAiSettingsStore
        /// default.
        /// </summary>
        public float chatInactivityMinutes = ProactiveAiSettingsStore.DefaultChatInactivityMinutes;
        public float workSupportInactivityMinutes = ProactiveAiSettingsStore.DefaultWorkSupportInactivityMinutes;
        /// <summary>
        /// Every clone passes this through AssistantFunctionSettingsStore.NormalizeFeatures.
        /// </summary>
        public bool[] functionFeatureEnabled;
    }

    /// <summary>
    /// Root object of the JSON file. The built-in set has no record here. Its talk settings and
    /// feature flags live in the builtin* fields, while its persona, hub model and voice come from
    /// backups in other stores.
    /// </summary>
    [Serializable]
    private class StoreData
    {
        public int version = SettingsVersion;
        /// <summary>
        /// May hold the built-in id, a preset id or a user set id. GetSelectedSetId falls back to
        /// the built-in id when the stored value matches none of them.
        /// </summary>
        public string selectedSetId = BuiltinSetId;
        public CharacterSet[] userSets = Array.Empty<CharacterSet>();
        /// <summary>フィックス3体（ID: preset-*）の上書き保存のみ。ユーザー作成名はプリセット扱いしない。</summary>
        public CharacterSet[] presetOverrides = Array.Empty<CharacterSet>();
        /// <summary>
        /// Built-in talk settings. SaveBuiltinTalkBackup writes them, ClearBuiltinTalkBackup resets
        /// them, MigrateFromLegacyV1 seeds them from ProactiveAiSettingsStore, and the
        /// ResolveBuiltin* helpers read them back.
        /// </summary>
        public string builtinSituationMode = SituationModeInfo.ToApiValue(SituationMode.Chat);
        public bool[] builtinPresetTopicEnabled;
        public string builtinCustomTopicsText = string.Empty;
        public float builtinChatInactivityMinutes = ProactiveAiSettingsStore.DefaultChatInactivityMinutes;
        public float builtinWorkSupportInactivityMinutes = ProactiveAiSettingsStore.DefaultWorkSupportInactivityMinutes;
        /// <summary>
        /// Built-in feature flags, written by SaveSelectedFunctionFeatures while the built-in set
        /// is selected.
        /// </summary>
        public bool[] builtinFunctionFeatureEnabled;
    }

    /// <summary>
    /// Builds the built-in set fresh on every call. Persona fields come from CharacterConfigStore's
    /// built-in backup, falling back to the catalog's factory values. Hub model and voice come from
    /// their stores' built-in backups, and talk settings and features come from the builtin*
    /// fields. The result starts from a second factory copy, so any field not assigned here keeps
    /// its factory value.
    /// </summary>
    public static CharacterSet CreateBuiltinSet()
    {
        string userName;
        string aiName;
        string aiGender;
        int aiAge;
        string otherInstructions;
        CharacterConfigStore.PersonalityData personality;
        string systemInstruction;

        // When the backup loads, all seven persona values come from it. Otherwise all seven come
        // from the factory set; they are never mixed.
        if (!CharacterConfigStore.TryLoadBuiltinBackup(
                out userName,
                out aiName,
                out aiGender,
                out aiAge,
                out otherInstructions,
                out personality,
                out systemInstruction))
        {
            // This factory instance only supplies persona fallbacks. The returned set is built
            // from a separate instance further down.
            var factory = CharacterSetPresetCatalog.CreateAiFactory();
            userName = factory.userName;
            aiName = factory.aiName;
            aiGender = factory.aiGender;
            aiAge = factory.aiAge;
            otherInstructions = factory.otherInstructions;
            personality = factory.personality ?? CharacterConfigStore.CreateDefaultPersonality();
            systemInstruction = factory.systemInstruction ?? string.Empty;
        }

        // A stored hub model id switches the built-in set to hub appearance. With none it stays
        // bundled and keeps the factory's bundled path, which is never assigned here.
        string hubId = HubVrmSelectionStore.LoadBuiltinBackupHubModelId() ?? string.Empty;
        string appearanceKind = string.IsNullOrEmpty(hubId) ? AppearanceBundled : AppearanceHub;
        string speaker = string.Empty;
        string styleName = string.Empty;
        int styleId = 0;
        float speedScale = 1f;

        // Without a voice backup, the speaker and style stay empty, the style id stays 0 and the
        // speed stays 1.
        if (AivisVoiceSelectionStore.TryLoadBuiltinBackup(
                out var backupSpeaker,
                out var backupStyleName,
                out var backupStyleId,
                out var backupSpeedScale))
        {
            speaker = backupSpeaker;
            styleName = backupStyleName;
            styleId = backupStyleId;
            speedScale = backupSpeedScale;
        }

        // This second factory copy is the object returned; everything not assigned below keeps its
        // factory value.
        var factoryBuiltin = CharacterSetPresetCatalog.CreateAiFactory();
        factoryBuiltin.appearanceKind = appearanceKind;
        factoryBuiltin.hubModelId = hubId;
        factoryBuiltin.speakerName = speaker;
        factoryBuiltin.styleName = styleName;
        factoryBuiltin.styleId = styleId;
        factoryBuiltin.speedScale = speedScale;
        factoryBuiltin.userName = userName;
        // The name is trimmed before the check. A blank name or the placeholder becomes the
        // built-in display name, so " 未設定 " yields "アイ"; any other name is kept unchanged.
        factoryBuiltin.aiName = string.IsNullOrWhiteSpace(aiName) || aiName.Trim() == "未設定"
            ? BuiltinSetDisplayName
            : aiName;
        factoryBuiltin.aiGender = aiGender;
        factoryBuiltin.aiAge = aiAge;
        factoryBuiltin.otherInstructions = otherInstructions;
        factoryBuiltin.personality = personality;
        factoryBuiltin.systemInstruction = systemInstruction ?? string.Empty;
        // Each of these helpers rereads the store file through LoadData, so this block reads the
        // file six times.
        factoryBuiltin.situationMode = ResolveBuiltinSituationModeApi();
        factoryBuiltin.presetTopicEnabled = ResolveBuiltinPresetTopics();
        factoryBuiltin.customTopicsText = ResolveBuiltinCustomTopics();
        factoryBuiltin.chatInactivityMinutes = ResolveBuiltinChatInactivityMinutes();
        factoryBuiltin.workSupportInactivityMinutes = ResolveBuiltinWorkSupportInactivityMinutes();
        factoryBuiltin.functionFeatureEnabled = ResolveBuiltinFunctionFeatures();
        return factoryBuiltin;
    }

    /// <summary>フィックス3体（プリセット）をプリセットセレクト順で返す。常に「彼女在り」として一覧の先頭に載せる。</summary>
    public static List<CharacterSet> LoadFixedCharacterSets()
    {
        // Each fixed id is resolved through TryGetSet, so a stored override wins over the factory
        // values. Ids that cannot be resolved are left out of the list.
        var list = new List<CharacterSet>(CharacterSetPresetCatalog.OrderedFixedCharacterIds.Length);
        for (var i = 0; i < CharacterSetPresetCatalog.OrderedFixedCharacterIds.Length; i++)
        {
            if (TryGetSet(CharacterSetPresetCatalog.OrderedFixedCharacterIds[i], out var s) && s != null)
            {
                list.Add(s);
            }
        }

        return list;
    }

    /// <summary>プリセットキャラクター＋ユーザー作成キャラ（ユーザーストア。フィックスと同じ名前では保存不可）をまとめて返す。</summary>
    public static List<CharacterSet> LoadAllSets()
    {
        // The fixed sets come first, and user sets follow in file order.
        var list = LoadFixedCharacterSets();
        var data = LoadData();
        if (data.userSets == null || data.userSets.Length == 0)
            return list;

        for (var i = 0; i < data.userSets.Length; i++)
        {
            var s = data.userSets[i];
            // Null entries, blank ids and protected ids are skipped, so a user record can never
            // shadow the built-in set or a preset.
            if (s == null || string.IsNullOrWhiteSpace(s.id) || IsProtectedSetId(s.id))
                continue;
            // The flags are reset, and a blank display name is replaced by the id, only on the
            // loaded data in memory; nothing is saved.
            s.isBuiltin = false;
            s.isPreset = false;
            if (string.IsNullOrWhiteSpace(s.displayName))
                s.displayName = s.id;
            // Cloned so list items can be edited without touching the loaded data.
            list.Add(CloneSet(s));
        }

        return list;
    }

    /// <summary>
    /// Maps the stored selection to an id that exists. A blank value means built-in. Otherwise the
    /// value is trimmed and normalized by the catalog, and preset ids are accepted as they are. A
    /// user id is returned with the casing stored in its set. Anything else, such as the id of a
    /// deleted set, yields the built-in id.
    /// </summary>
    public static string GetSelectedSetId()
    {
        var data = LoadData();
        var id = string.IsNullOrWhiteSpace(data.selectedSetId) ? BuiltinSetId : data.selectedSetId.Trim();
        id = CharacterSetPresetCatalog.NormalizeFixedCharacterId(id);
        if (string.Equals(id, BuiltinSetId, StringComparison.OrdinalIgnoreCase))
            return BuiltinSetId;
        if (CharacterSetPresetCatalog.IsPresetId(id))
            return id;
        if (data.userSets != null)
        {
            for (var i = 0; i < data.userSets.Length; i++)
            {
                var s = data.userSets[i];
                if (s != null && string.Equals(s.id, id, StringComparison.OrdinalIgnoreCase))
                    return s.id;
            }
        }

        return BuiltinSetId;
    }

    /// <summary>
    /// Stores the choice without checking that the id exists; GetSelectedSetId later maps unknown
    /// ids back to the built-in set. Blank input selects the built-in set, and only ids the catalog
    /// recognizes as fixed characters are normalized before saving.
    /// </summary>
    public static void SetSelectedSetId(string setId)
    {
        var data = LoadData();
        var normalized = string.IsNullOrWhiteSpace(setId) ? BuiltinSetId : setId.Trim();
        if (CharacterSetPresetCatalog.IsFixedCharacterId(normalized))
            normalized = CharacterSetPresetCatalog.NormalizeFixedCharacterId(normalized);
        data.selectedSetId = normalized;
        SaveData(data);
        CharacterAppearanceDiagnostics.LogSelectedSetSaved(data.selectedSetId);
    }

    /// <summary>
    /// Returns an independent copy of a set by id. A blank id or the built-in id in any case
    /// rebuilds the built-in set. Preset ids return the stored override, adjusted below, or the
    /// catalog's factory set when no override exists. Other ids are matched case-insensitively
    /// against userSets, and the first match wins. Returns false with a null set when nothing
    /// matches.
    /// </summary>
    public static bool TryGetSet(string setId, out CharacterSet set)
    {
        set = null;
        if (string.IsNullOrWhiteSpace(setId) || string.Equals(setId, BuiltinSetId, StringComparison.OrdinalIgnoreCase))
        {
            set = CreateBuiltinSet();
            return true;
        }

        // Normalizing first makes any id the catalog maps to a fixed id resolve to the same preset
        // or user entry.
        var normalizedId = CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId.Trim());

        if (CharacterSetPresetCatalog.IsPresetId(normalizedId))
        {
            if (TryGetPresetOverride(normalizedId, out var overridden))
            {
                set = CloneSet(overridden);
                // The override's id, flags and display name are forced back to the preset's own
                // values, so a display name saved into an override never shows.
                set.id = normalizedId;
                set.isPreset = true;
                set.isBuiltin = false;
                if (CharacterSetPresetCatalog.TryCreateFactorySet(normalizedId, out var factoryForDisplay))
                    set.displayName = factoryForDisplay.displayName;
                // For bundled or empty appearance, the bundled path is reset from the catalog and
                // the hub id cleared. For hub appearance, the hub id is kept and only a missing
                // bundled path is filled in.
                if (string.IsNullOrWhiteSpace(set.appearanceKind)
                    || string.Equals(set.appearanceKind, AppearanceBundled, StringComparison.OrdinalIgnoreCase))
                {
                    set.appearanceKind = AppearanceBundled;
                    set.hubModelId = string.Empty;
                    set.bundledVrmRelativePath = CharacterSetPresetCatalog.GetBundledVrmRelativePath(normalizedId);
                }
                else if (string.IsNullOrWhiteSpace(set.bundledVrmRelativePath))
                {
                    set.bundledVrmRelativePath = CharacterSetPresetCatalog.GetBundledVrmRelativePath(normalizedId);
                }

                return true;
            }

            // With no override stored, the catalog's factory result is returned as it is.
            return CharacterSetPresetCatalog.TryCreateFactorySet(normalizedId, out set);
        }

        var data = LoadData();
        if (data.userSets == null)
            return false;

        for (var i = 0; i < data.userSets.Length; i++)
        {
            var s = data.userSets[i];
            // Matched against the normalized id, ignoring case. The flags are cleared on the copy
            // whatever the file holds.
            if (s != null && string.Equals(s.id, normalizedId, StringComparison.OrdinalIgnoreCase))
            {
                set = CloneSet(s);
                set.isPreset = false;
                set.isBuiltin = false;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds a set by trimmed display name using an exact, case-sensitive comparison. Candidates
    /// are checked in order: the built-in name, each preset's factory name in OrderedPresetIds
    /// order, then stored user sets. A preset match is returned through TryGetSet, so its override
    /// applies. Blank input returns false.
    /// </summary>
    public static bool TryFindByDisplayName(string displayName, out CharacterSet set)
    {
        set = null;
        if (string.IsNullOrWhiteSpace(displayName))
            return false;

        var key = displayName.Trim();
        if (string.Equals(key, BuiltinSetDisplayName, StringComparison.Ordinal))
        {
            set = CreateBuiltinSet();
            return true;
        }

        for (var i = 0; i < CharacterSetPresetCatalog.OrderedPresetIds.Length; i++)
        {
            // Presets that the catalog cannot build are skipped.
            if (!CharacterSetPresetCatalog.TryCreateFactorySet(CharacterSetPresetCatalog.OrderedPresetIds[i], out var p))
                continue;
            if (!string.Equals(p.displayName, key, StringComparison.Ordinal))
                continue;
            return TryGetSet(p.id, out set);
        }

        var data = LoadData();
        if (data.userSets == null)
            return false;
        for (var i = 0; i < data.userSets.Length; i++)
        {
            var s = data.userSets[i];
            if (s == null)
                continue;
            // User display names are trimmed before comparing. The first match in file order is
            // cloned and returned with its flags as stored.
            if (!string.Equals(s.displayName?.Trim(), key, StringComparison.Ordinal))
                continue;
            set = CloneSet(s);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Inserts or replaces a user set and saves the file. Throws on a null set, a blank or reserved
    /// display name, or a protected id. The argument itself is modified: its flags are cleared, its
    /// name is trimmed, and its id is filled in or replaced by the id of the entry it replaces. A
    /// clone is stored, so later changes to the argument are not saved.
    /// </summary>
    public static void UpsertUserSet(CharacterSet set, bool selectAfterSave)
    {
        if (set == null)
            throw new ArgumentNullException(nameof(set));
        if (string.IsNullOrWhiteSpace(set.displayName))
            throw new ArgumentException("セット名が空です。", nameof(set));
        if (CharacterSetPresetCatalog.IsReservedDisplayName(set.displayName))
            throw new InvalidOperationException("プリセットと同じ名前では保存できません。");
        if (!string.IsNullOrWhiteSpace(set.id) && IsProtectedSetId(set.id))
            throw new InvalidOperationException("プリセット／初期キャラはユーザーセットとして保存できません。");

        var data = LoadData();
        var list = new List<CharacterSet>();
        if (data.userSets != null)
        {
            for (var i = 0; i < data.userSets.Length; i++)
            {
                var s = data.userSets[i];
                if (s == null || IsProtectedSetId(s.id))
                    continue;
                list.Add(s);
            }
        }

        set.isBuiltin = false;
        set.isPreset = false;
        set.displayName = set.displayName.Trim();
        // A new id is 32 hex digits without hyphens (the "N" format).
        if (string.IsNullOrWhiteSpace(set.id))
            set.id = Guid.NewGuid().ToString("N");

        // An existing entry is replaced when its id matches ignoring case or its trimmed name
        // matches exactly; the first such entry wins, and its id is kept. For example, with { id
        // "a1", name "Alpha" } stored, saving a set with a blank id and name " Alpha " trims the
        // name, assigns a new GUID, then matches "a1" by name, takes that id and overwrites the
        // entry in place.
        var idx = -1;
        for (var i = 0; i < list.Count; i++)
        {
            var s = list[i];
            if (s == null)
                continue;
            if (!string.Equals(s.id, set.id, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(s.displayName?.Trim(), set.displayName, StringComparison.Ordinal))
                continue;
            idx = i;
            set.id = s.id;
            break;
        }

        var cloned = CloneSet(set);
        if (idx >= 0)
            list[idx] = cloned;
        else
            list.Add(cloned);

        // With selectAfterSave, the saved entry's id becomes the selection in the same write.
        data.userSets = list.ToArray();
        if (selectAfterSave)
            data.selectedSetId = cloned.id;
        SaveData(data);
    }

    /// <summary>
    /// Stores an edited preset as an override and saves. Every earlier override with the same id,
    /// in any case, is removed and the new clone appended. That leaves exactly one entry with that
    /// id, and list order follows save order. The display name is reset to the factory name
    /// whenever the catalog can build the preset. Throws for null sets and non-preset ids.
    /// </summary>
    public static void UpsertPresetOverride(CharacterSet set)
    {
        if (set == null)
            throw new ArgumentNullException(nameof(set));
        if (!CharacterSetPresetCatalog.IsPresetId(set.id))
            throw new InvalidOperationException("プリセット以外は上書き保存できません。");

        var data = LoadData();
        var list = new List<CharacterSet>();
        if (data.presetOverrides != null)
        {
            for (var i = 0; i < data.presetOverrides.Length; i++)
            {
                var s = data.presetOverrides[i];
                // Entries with null or blank ids are dropped while the list is rebuilt.
                if (s == null || string.IsNullOrWhiteSpace(s.id))
                    continue;
                if (string.Equals(s.id, set.id, StringComparison.OrdinalIgnoreCase))
                    continue;
                list.Add(s);
            }
        }

        var cloned = CloneSet(set);
        cloned.isPreset = true;
        cloned.isBuiltin = false;
        if (CharacterSetPresetCatalog.TryCreateFactorySet(set.id, out var pf))
            cloned.displayName = pf.displayName;
        list.Add(cloned);
        data.presetOverrides = list.ToArray();
        SaveData(data);
    }

    /// <summary>プリセットの上書きを削除し、工場出荷の内容に戻す。</summary>
    public static bool ClearPresetOverride(string setId)
    {
        // Non-preset ids return false without reading the file.
        if (!CharacterSetPresetCatalog.IsPresetId(setId))
            return false;

        var normalized = CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId);
        var data = LoadData();
        if (data.presetOverrides == null || data.presetOverrides.Length == 0)
            return false;

        var list = new List<CharacterSet>();
        var removed = false;
        // Null or blank-id entries are dropped and count as a removal, so the file is rewritten
        // even when the requested preset had no override.
        for (var i = 0; i < data.presetOverrides.Length; i++)
        {
            var s = data.presetOverrides[i];
            if (s == null || string.IsNullOrWhiteSpace(s.id))
            {
                removed = true;
                continue;
            }

            // An entry is removed, ignoring case, when its normalized id, its raw id, or the
            // normalized request matches. Overrides stored under any id the catalog normalizes to
            // this preset are therefore cleared too.
            if (string.Equals(CharacterSetPresetCatalog.NormalizeFixedCharacterId(s.id), normalized, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.id, setId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.id, normalized, StringComparison.OrdinalIgnoreCase))
            {
                removed = true;
                continue;
            }

            list.Add(s);
        }

        if (!removed)
            return false;

        data.presetOverrides = list.ToArray();
        SaveData(data);
        return true;
    }

    /// <summary>フィックスキャラの上書きを工場出荷に戻す。3体以外は禁止。</summary>
    public static void ClearAllOverridesForFixedCharacter(string setId)
    {
        // Blank ids, the built-in id and non-preset ids are ignored without any change.
        if (string.IsNullOrWhiteSpace(setId))
            return;

        var normalized = CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId);
        if (string.Equals(normalized, BuiltinSetId, StringComparison.OrdinalIgnoreCase))
            return;
        if (!CharacterSetPresetCatalog.IsPresetId(normalized))
            return;

        // Each clear call below loads and saves the file separately. Two presets also clear an
        // override stored under a second exact id: "preset-fern" for "preset-haruka" and
        // "preset-haruhi" for "preset-hiro".
        ClearPresetOverride(normalized);
        if (string.Equals(normalized, "preset-haruka", StringComparison.OrdinalIgnoreCase))
            ClearPresetOverrideByExactId("preset-fern");
        if (string.Equals(normalized, "preset-hiro", StringComparison.OrdinalIgnoreCase))
            ClearPresetOverrideByExactId("preset-haruhi");
    }

    /// <summary>
    /// Unlike ClearPresetOverride, this compares only the raw id, ignoring case, with no
    /// normalization. Null entries are dropped only when a match was found and the file is
    /// rewritten.
    /// </summary>
    private static bool ClearPresetOverrideByExactId(string exactId)
    {
        if (string.IsNullOrWhiteSpace(exactId))
            return false;

        var data = LoadData();
        if (data.presetOverrides == null || data.presetOverrides.Length == 0)
            return false;

        var list = new List<CharacterSet>();
        var removed = false;
        for (var i = 0; i < data.presetOverrides.Length; i++)
        {
            var s = data.presetOverrides[i];
            if (s != null && string.Equals(s.id, exactId, StringComparison.OrdinalIgnoreCase))
            {
                removed = true;
                continue;
            }

            if (s != null)
                list.Add(s);
        }

        if (!removed)
            return false;

        data.presetOverrides = list.ToArray();
        SaveData(data);
        return true;
    }

    /// <summary>
    /// Uses the id as given, ignoring case but without normalization.
    /// </summary>
    public static bool HasPresetOverride(string setId)
    {
        return TryGetPresetOverride(setId, out _);
    }

    /// <summary>
    /// Removes every user set whose id matches ignoring case, then saves. Protected or blank ids,
    /// or no match, return false without writing. Null entries are dropped, and if the deleted set
    /// was selected, the selection falls back to the built-in set in the same write.
    /// </summary>
    public static bool DeleteUserSet(string setId)
    {
        if (string.IsNullOrWhiteSpace(setId) || IsProtectedSetId(setId))
            return false;

        var data = LoadData();
        if (data.userSets == null || data.userSets.Length == 0)
            return false;

        var list = new List<CharacterSet>(data.userSets.Length);
        var removed = false;
        for (var i = 0; i < data.userSets.Length; i++)
        {
            var s = data.userSets[i];
            if (s != null && string.Equals(s.id, setId, StringComparison.OrdinalIgnoreCase))
            {
                removed = true;
                continue;
            }

            if (s != null)
                list.Add(s);
        }

        if (!removed)
            return false;

        data.userSets = list.ToArray();
        if (string.Equals(data.selectedSetId, setId, StringComparison.OrdinalIgnoreCase))
            data.selectedSetId = BuiltinSetId;
        SaveData(data);
        return true;
    }

    /// <summary>
    /// Replaces the persona of the selected set, which may be a preset or a user set. The built-in
    /// set returns false; its persona is saved through CharacterConfigStore's backup instead, as in
    /// TryUpdateSetUserName. Names and gender are stored as given, and only the instructions and
    /// personality get null defaults.
    /// </summary>
    public static bool TryUpdateSelectedUserSetPersonality(
        string userName,
        string aiName,
        string aiGender,
        int aiAge,
        string otherInstructions,
        CharacterConfigStore.PersonalityData personality,
        string systemInstruction)
    {
        var selectedId = GetSelectedSetId();
        if (string.Equals(selectedId, BuiltinSetId, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!TryGetSet(selectedId, out var set))
            return false;

        set.userName = userName;
        set.aiName = aiName;
        set.aiGender = aiGender;
        set.aiAge = aiAge;
        set.otherInstructions = otherInstructions ?? string.Empty;
        set.personality = personality ?? CharacterConfigStore.CreateDefaultPersonality();
        set.systemInstruction = systemInstruction ?? string.Empty;
        // Presets go to presetOverrides and everything else to UpsertUserSet, which throws when
        // the display name is blank or reserved.
        PersistEditableSet(set);
        return true;
    }

    /// <summary>ビルトインは別途バックアップに保存。</summary>
    public static bool TryUpdateSetUserName(string setId, string userName)
    {
        // Unlike the selected-set updaters, this accepts any id and also handles the built-in set.
        if (string.IsNullOrWhiteSpace(setId))
            return false;

        var normalized = CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId.Trim());
        // Folds any casing of the built-in id onto the constant, so the built-in branch below is
        // taken.
        if (string.Equals(normalized, BuiltinSetId, StringComparison.OrdinalIgnoreCase))
            normalized = BuiltinSetId;

        if (!TryGetSet(normalized, out var set) || set == null)
            return false;

        // For the built-in set, every persona field is written back to CharacterConfigStore's
        // backup, using the values CreateBuiltinSet just produced. With no prior backup, the
        // factory values are saved. A blank or placeholder AI name is written back as "アイ".
        set.userName = CharacterConfigStore.NormalizeUserName(userName);
        if (string.Equals(normalized, BuiltinSetId, StringComparison.OrdinalIgnoreCase))
        {
            CharacterConfigStore.SaveBuiltinBackup(
                set.userName,
                set.aiName,
                set.aiGender,
                set.aiAge,
                set.otherInstructions,
                set.personality,
                set.systemInstruction);
            return true;
        }

        PersistEditableSet(set);
        return true;
    }

    /// <summary>
    /// Changes the appearance of the selected non-built-in set. A blank kind means bundled. For
    /// bundled, the hub id is cleared and a missing bundled path is filled from the catalog for the
    /// selected id. Any other kind is stored trimmed with the given hub id, and the bundled path is
    /// left unchanged.
    /// </summary>
    public static bool TryUpdateSelectedUserSetAppearance(string appearanceKind, string hubModelId)
    {
        var selectedId = GetSelectedSetId();
        if (string.Equals(selectedId, BuiltinSetId, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!TryGetSet(selectedId, out var set))
            return false;

        set.appearanceKind = string.IsNullOrWhiteSpace(appearanceKind)
            ? AppearanceBundled
            : appearanceKind.Trim();
        set.hubModelId = hubModelId ?? string.Empty;

        if (string.Equals(set.appearanceKind, AppearanceBundled, StringComparison.OrdinalIgnoreCase))
        {
            set.hubModelId = string.Empty;
            if (string.IsNullOrWhiteSpace(set.bundledVrmRelativePath))
                set.bundledVrmRelativePath = CharacterSetPresetCatalog.GetBundledVrmRelativePath(selectedId);
        }

        PersistEditableSet(set);
        return true;
    }

    /// <summary>
    /// Null names become empty strings, and AivisVoiceSelectionStore clamps the speed before the
    /// set is persisted.
    /// </summary>
    public static bool TryUpdateSelectedUserSetVoice(string speaker, string style, int styleId, float speed)
    {
        var selectedId = GetSelectedSetId();
        if (string.Equals(selectedId, BuiltinSetId, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!TryGetSet(selectedId, out var set))
            return false;

        set.speakerName = speaker ?? string.Empty;
        set.styleName = style ?? string.Empty;
        set.styleId = styleId;
        set.speedScale = AivisVoiceSelectionStore.ClampSpeedScale(speed);
        PersistEditableSet(set);
        return true;
    }

    public static bool TryUpdateSelectedUserSetLiveVoice(string liveVoiceName)
    {
        return false;
    }

    /// <summary>
    /// ApplyTalkFields normalizes the talk settings of the selected non-built-in set. For the
    /// built-in set, SaveBuiltinTalkBackup does this instead.
    /// </summary>
    public static bool TryUpdateSelectedUserSetTalk(
        string situationModeApi,
        bool[] presetTopicEnabled,
        string customTopicsText,
        float chatInactivityMinutes,
        float workSupportInactivityMinutes)
    {
        var selectedId = GetSelectedSetId();
        if (string.Equals(selectedId, BuiltinSetId, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!TryGetSet(selectedId, out var set))
            return false;

        ApplyTalkFields(set, situationModeApi, presetTopicEnabled, customTopicsText,
            chatInactivityMinutes, workSupportInactivityMinutes);
        PersistEditableSet(set);
        return true;
    }

    /// <summary>
    /// Writes the built-in talk settings into the store file using the same normalization as
    /// ApplyTalkFields. builtinFunctionFeatureEnabled is left untouched.
    /// </summary>
    public static void SaveBuiltinTalkBackup(
        string situationModeApi,
        bool[] presetTopicEnabled,
        string customTopicsText,
        float chatInactivityMinutes,
        float workSupportInactivityMinutes)
    {
        var data = LoadData();
        data.builtinSituationMode = NormalizeSituationModeApi(situationModeApi);
        data.builtinPresetTopicEnabled = NormalizePresetTopics(presetTopicEnabled);
        data.builtinCustomTopicsText = customTopicsText ?? string.Empty;
        // Minutes are floored at 0.1: for example, 0 or -5 becomes 0.1, while 3 stays 3.
        data.builtinChatInactivityMinutes = Mathf.Max(0.1f, chatInactivityMinutes);
        data.builtinWorkSupportInactivityMinutes = Mathf.Max(0.1f, workSupportInactivityMinutes);
        SaveData(data);
    }

    /// <summary>
    /// Resets every built-in talk field and the built-in feature flags to defaults in one write.
    /// </summary>
    public static void ClearBuiltinTalkBackup()
    {
        var data = LoadData();
        data.builtinSituationMode = SituationModeInfo.ToApiValue(SituationMode.Chat);
        data.builtinPresetTopicEnabled = ProactiveAiSettingsStore.CreateDefaultPresetTopicEnabled();
        data.builtinCustomTopicsText = string.Empty;
        data.builtinChatInactivityMinutes = ProactiveAiSettingsStore.DefaultChatInactivityMinutes;
        data.builtinWorkSupportInactivityMinutes = ProactiveAiSettingsStore.DefaultWorkSupportInactivityMinutes;
        data.builtinFunctionFeatureEnabled = AssistantFunctionSettingsStore.CreateDefaultFeatures();
        SaveData(data);
    }

    /// <summary>
    /// Normalizes the talk fields and writes them onto the given set only; nothing is saved. A null
    /// set is ignored.
    /// </summary>
    public static void ApplyTalkFields(
        CharacterSet set,
        string situationModeApi,
        bool[] presetTopicEnabled,
        string customTopicsText,
        float chatInactivityMinutes,
        float workSupportInactivityMinutes)
    {
        if (set == null)
            return;
        set.situationMode = NormalizeSituationModeApi(situationModeApi);
        set.presetTopicEnabled = NormalizePresetTopics(presetTopicEnabled);
        set.customTopicsText = customTopicsText ?? string.Empty;
        set.chatInactivityMinutes = Mathf.Max(0.1f, chatInactivityMinutes);
        set.workSupportInactivityMinutes = Mathf.Max(0.1f, workSupportInactivityMinutes);
    }

    /// <summary>
    /// Always returns a new array of the default length. Positions present in both arrays are
    /// copied from source, and the rest keep their defaults. For example, if the default had 4
    /// entries, a source of 6 contributes its first 4, and a source of 2 sets only the first 2.
    /// Null or empty input yields the defaults.
    /// </summary>
    public static bool[] NormalizePresetTopics(bool[] source)
    {
        var normalized = ProactiveAiSettingsStore.CreateDefaultPresetTopicEnabled();
        if (source == null || source.Length == 0)
            return normalized;

        var count = Math.Min(source.Length, normalized.Length);
        for (var i = 0; i < count; i++)
            normalized[i] = source[i];
        return normalized;
    }

    /// <summary>
    /// Round-trips the value through SituationModeInfo so stored strings are canonical. Anything
    /// that fails to parse becomes the Chat value.
    /// </summary>
    public static string NormalizeSituationModeApi(string apiValue)
    {
        return SituationModeInfo.TryParseApiValue(apiValue, out var mode)
            ? SituationModeInfo.ToApiValue(mode)
            : SituationModeInfo.ToApiValue(SituationMode.Chat);
    }

    /// <summary>
    /// A null set or an unparseable mode falls back to Chat.
    /// </summary>
    public static SituationMode ResolveSituationMode(CharacterSet set)
    {
        return set != null && SituationModeInfo.TryParseApiValue(set.situationMode, out var mode)
            ? mode
            : SituationMode.Chat;
    }

    /// <summary>
    /// Builds a new, unsaved set from the current runtime state combined with the persona passed
    /// in. That state is the hub model selection, the voice selection, the proactive talk settings
    /// and the selected set's feature flags. A blank id gets a fresh GUID. Reading the feature
    /// flags can write the store file when legacy flags are consumed.
    /// </summary>
    public static CharacterSet CaptureFromCurrentRuntime(
        string displayName,
        string setIdOrEmpty,
        string userName,
        string aiName,
        string aiGender,
        int aiAge,
        string otherInstructions,
        CharacterConfigStore.PersonalityData personality,
        string systemInstruction,
        string liveVoiceName = null)
    {
        var hubId = HubVrmSelectionStore.LoadHubModelId();
        var useHub = !string.IsNullOrEmpty(hubId);
        string speaker;
        string styleName;
        int styleId;
        float speed;
        AivisVoiceSelectionStore.TryLoad(out speaker, out styleName, out styleId, out speed);
        float liveSpeed;
        // A separately stored speed wins. Otherwise the loaded voice speed is used if positive,
        // else 1, and the result is clamped. For example, no stored speed and a loaded speed of 0
        // give 1.
        if (!AivisVoiceSelectionStore.TryLoadSpeedScale(out liveSpeed))
            liveSpeed = speed > 0f ? speed : 1f;
        ReadActiveTalkSettings(out var situationMode, out var presetTopics, out var customTopics,
            out var chatInactivity, out var workSupportInactivity);

        return new CharacterSet
        {
            id = string.IsNullOrWhiteSpace(setIdOrEmpty)
                ? Guid.NewGuid().ToString("N")
                : setIdOrEmpty.Trim(),
            displayName = (displayName ?? string.Empty).Trim(),
            isBuiltin = false,
            isPreset = false,
            appearanceKind = useHub ? AppearanceHub : AppearanceBundled,
            hubModelId = useHub ? hubId : string.Empty,
            bundledVrmRelativePath = useHub ? string.Empty : CharacterSetStartupAppearance.ResolveBundledRelativePathForSelectedSet(),
            speakerName = speaker ?? string.Empty,
            styleName = styleName ?? string.Empty,
            styleId = styleId,
            speedScale = AivisVoiceSelectionStore.ClampSpeedScale(liveSpeed),
            liveVoiceName = string.Empty,
            userName = userName,
            aiName = aiName,
            aiGender = aiGender,
            aiAge = aiAge,
            otherInstructions = otherInstructions ?? string.Empty,
            personality = personality ?? CharacterConfigStore.CreateDefaultPersonality(),
            systemInstruction = systemInstruction ?? string.Empty,
            situationMode = situationMode,
            presetTopicEnabled = presetTopics,
            customTopicsText = customTopics,
            chatInactivityMinutes = chatInactivity,
            workSupportInactivityMinutes = workSupportInactivity,
            functionFeatureEnabled = GetActiveFunctionFeatures()
        };
    }

    /// <summary>
    /// Resolves feature flags in order. First comes the selected set's own flags, if non-empty.
    /// Next, legacy flags from AssistantFunctionSettingsStore, which are also saved into the
    /// selected set through SaveSelectedFunctionFeatures. Last, the defaults. Non-default results
    /// are normalized.
    /// </summary>
    public static bool[] GetActiveFunctionFeatures()
    {
        var activeSetId = GetSelectedSetId();
        if (TryGetSet(activeSetId, out var activeSet) && activeSet != null)
        {
            var features = activeSet.functionFeatureEnabled;
            if (features != null && features.Length > 0)
                return AssistantFunctionSettingsStore.NormalizeFeatures(features);
        }

        if (AssistantFunctionSettingsStore.TryConsumeLegacyFeatures(out var legacyFeatures))
        {
            SaveSelectedFunctionFeatures(legacyFeatures);
            return AssistantFunctionSettingsStore.NormalizeFeatures(legacyFeatures);
        }

        return AssistantFunctionSettingsStore.CreateDefaultFeatures();
    }

    /// <summary>
    /// Normalizes the flags and stores them for the selected set. The built-in set's flags go into
    /// builtinFunctionFeatureEnabled; other sets go through PersistEditableSet. If TryGetSet cannot
    /// resolve the selected id, nothing is written.
    /// </summary>
    public static void SaveSelectedFunctionFeatures(bool[] features)
    {
        var normalized = AssistantFunctionSettingsStore.NormalizeFeatures(features);
        var activeSetId = GetSelectedSetId();
        if (string.Equals(activeSetId, BuiltinSetId, StringComparison.OrdinalIgnoreCase))
        {
            var data = LoadData();
            data.builtinFunctionFeatureEnabled = normalized;
            SaveData(data);
            return;
        }

        if (!TryGetSet(activeSetId, out var activeSet) || activeSet == null)
            return;

        activeSet.functionFeatureEnabled = normalized;
        PersistEditableSet(activeSet);
    }

    /// <summary>
    /// Reads the talk settings in effect now. The situation mode comes from SituationModeStore, and
    /// the rest from ProactiveAiSettingsStore, or from defaults when that store has nothing. The
    /// first value TryLoad returns is discarded. Topics are always normalized, and a null custom
    /// text becomes empty.
    /// </summary>
    public static void ReadActiveTalkSettings(
        out string situationModeApi,
        out bool[] presetTopicEnabled,
        out string customTopicsText,
        out float chatInactivityMinutes,
        out float workSupportInactivityMinutes)
    {
        situationModeApi = SituationModeInfo.ToApiValue(SituationModeStore.Load());
        bool[] presetTopics;
        if (!ProactiveAiSettingsStore.TryLoad(
                out _,
                out chatInactivityMinutes,
                out workSupportInactivityMinutes,
                out presetTopics,
                out customTopicsText))
        {
            chatInactivityMinutes = ProactiveAiSettingsStore.DefaultChatInactivityMinutes;
            workSupportInactivityMinutes = ProactiveAiSettingsStore.DefaultWorkSupportInactivityMinutes;
            presetTopics = null;
            customTopicsText = string.Empty;
        }

        presetTopicEnabled = NormalizePresetTopics(presetTopics);
        if (customTopicsText == null)
            customTopicsText = string.Empty;
    }

    /// <summary>
    /// Deep copy with normalization. A null personality becomes the default; talk fields and
    /// feature flags are normalized; a null bundled path becomes empty; and minutes of zero or
    /// below become defaults. TryGetSet, LoadAllSets and both upserts go through here, so stored
    /// records are normalized when read and when saved. Null input returns null.
    /// </summary>
    public static CharacterSet CloneSet(CharacterSet source)
    {
        if (source == null)
            return null;

        return new CharacterSet
        {
            id = source.id,
            displayName = source.displayName,
            isBuiltin = source.isBuiltin,
            isPreset = source.isPreset,
            appearanceKind = source.appearanceKind,
            hubModelId = source.hubModelId,
            bundledVrmRelativePath = source.bundledVrmRelativePath ?? string.Empty,
            speakerName = source.speakerName,
            styleName = source.styleName,
            styleId = source.styleId,
            speedScale = source.speedScale,
            liveVoiceName = source.liveVoiceName,
            userName = source.userName,
            aiName = source.aiName,
            aiGender = source.aiGender,
            aiAge = source.aiAge,
            otherInstructions = source.otherInstructions,
            personality = source.personality == null
                ? CharacterConfigStore.CreateDefaultPersonality()
                : new CharacterConfigStore.PersonalityData
                {
                    kindness = source.personality.kindness,
                    politeness = source.personality.politeness,
                    initiative = source.personality.initiative,
                    honesty = source.personality.honesty,
                    humor = source.personality.humor,
                    mental = source.personality.mental,
                    thinking = source.personality.thinking
                },
            systemInstruction = source.systemInstruction,
            situationMode = NormalizeSituationModeApi(source.situationMode),
            presetTopicEnabled = NormalizePresetTopics(source.presetTopicEnabled),
            customTopicsText = source.customTopicsText ?? string.Empty,
            chatInactivityMinutes = source.chatInactivityMinutes > 0f ? source.chatInactivityMinutes : ProactiveAiSettingsStore.DefaultChatInactivityMinutes,
            workSupportInactivityMinutes = source.workSupportInactivityMinutes > 0f ? source.workSupportInactivityMinutes : ProactiveAiSettingsStore.DefaultWorkSupportInactivityMinutes,
            functionFeatureEnabled = AssistantFunctionSettingsStore.NormalizeFeatures(source.functionFeatureEnabled)
        };
    }

    /// <summary>
    /// Each ResolveBuiltin* helper rereads the file and applies to the builtin* fields the same
    /// normalization CloneSet applies to stored sets.
    /// </summary>
    private static string ResolveBuiltinSituationModeApi()
    {
        var data = LoadData();
        return NormalizeSituationModeApi(data.builtinSituationMode);
    }

    private static bool[] ResolveBuiltinPresetTopics()
    {
        var data = LoadData();
        return NormalizePresetTopics(data.builtinPresetTopicEnabled);
    }

    private static string ResolveBuiltinCustomTopics()
    {
        var data = LoadData();
        return data.builtinCustomTopicsText ?? string.Empty;
    }

    private static float ResolveBuiltinChatInactivityMinutes()
    {
        var data = LoadData();
        return data.builtinChatInactivityMinutes > 0f ? data.builtinChatInactivityMinutes : ProactiveAiSettingsStore.DefaultChatInactivityMinutes;
    }

    private static float ResolveBuiltinWorkSupportInactivityMinutes()
    {
        var data = LoadData();
        return data.builtinWorkSupportInactivityMinutes > 0f ? data.builtinWorkSupportInactivityMinutes : ProactiveAiSettingsStore.DefaultWorkSupportInactivityMinutes;
    }

    private static bool[] ResolveBuiltinFunctionFeatures()
    {
        var data = LoadData();
        return AssistantFunctionSettingsStore.NormalizeFeatures(data.builtinFunctionFeatureEnabled);
    }

    /// <summary>
    /// Preset ids go to presetOverrides, and anything else goes to userSets without changing the
    /// selection.
    /// </summary>
    private static void PersistEditableSet(CharacterSet set)
    {
        if (CharacterSetPresetCatalog.IsPresetId(set.id))
        {
            UpsertPresetOverride(set);
            return;
        }

        UpsertUserSet(set, false);
    }

    /// <summary>
    /// Compares the id as given, ignoring case, without normalization. LoadData's migration has
    /// already dropped override entries with unnormalized ids, and TryGetSet passes in a normalized
    /// id.
    /// </summary>
    private static bool TryGetPresetOverride(string setId, out CharacterSet set)
    {
        set = null;
        var data = LoadData();
        if (data.presetOverrides == null)
            return false;

        for (var i = 0; i < data.presetOverrides.Length; i++)
        {
            var s = data.presetOverrides[i];
            if (s != null && string.Equals(s.id, setId, StringComparison.OrdinalIgnoreCase))
            {
                set = CloneSet(s);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads and migrates the store. A missing file gives a fresh default StoreData, and null
    /// arrays are replaced with empty ones before migrating. Migrations may call SaveData, so
    /// reading can write the file. If reading, parsing or migrating throws, the file is copied to
    /// ".bak", overwriting any earlier copy, and defaults are returned. The original stays in place
    /// until the next SaveData overwrites it.
    /// </summary>
    private static StoreData LoadData()
    {
        var path = GetFilePath();
        if (!File.Exists(path))
            return new StoreData();

        try
        {
            var json = File.ReadAllText(path);
            var data = JsonUtility.FromJson<StoreData>(json);
            if (data == null)
                return new StoreData();
            if (data.userSets == null)
                data.userSets = Array.Empty<CharacterSet>();
            if (data.presetOverrides == null)
                data.presetOverrides = Array.Empty<CharacterSet>();
            MigrateFromLegacyV1(data);
            MigrateLegacyFixedCharacterIds(data);
            return data;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("CharacterSetStore: 読み込みに失敗しました: " + ex.Message);
            try
            {
                File.Copy(path, path + ".bak", true);
            }
            catch (Exception copyEx)
            {
                Debug.LogWarning("CharacterSetStore: 退避コピーに失敗しました: " + copyEx.Message);
            }

            return new StoreData();
        }
    }

    /// <summary>
    /// Upgrades files whose version is below SettingsVersion. Talk settings found in
    /// ProactiveAiSettingsStore are copied into the builtin* fields, and files older than version 2
    /// lose their user sets. The selection is normalized and reset to the built-in id unless the
    /// catalog reports it as a fixed character id, so a selected user set is deselected too. The
    /// file is saved only if something changed.
    /// </summary>
    private static void MigrateFromLegacyV1(StoreData data)
    {
        if (data == null || data.version >= SettingsVersion)
            return;

        var dirty = false;

        if (ProactiveAiSettingsStore.TryLoad(
                out var chatWatcherEnabled,
                out var chatMinutes,
                out var workMinutes,
                out var legacyTopics,
                out var legacyCustomTopics))
        {
            data.builtinSituationMode = SituationModeInfo.ToApiValue(SituationModeStore.Load());
            data.builtinPresetTopicEnabled = NormalizePresetTopics(legacyTopics);
            data.builtinCustomTopicsText = legacyCustomTopics ?? string.Empty;
            data.builtinChatInactivityMinutes = chatMinutes;
            data.builtinWorkSupportInactivityMinutes = workMinutes;
            dirty = true;
        }

        if (data.version < 2 && data.userSets != null && data.userSets.Length > 0)
        {
            data.userSets = Array.Empty<CharacterSet>();
            dirty = true;
        }

        var selected = CharacterSetPresetCatalog.NormalizeFixedCharacterId(
            data.selectedSetId ?? BuiltinSetId);
        if (!CharacterSetPresetCatalog.IsFixedCharacterId(selected))
            selected = BuiltinSetId;

        // Ordinal comparison, so a change in letter case alone counts as a change.
        if (!string.Equals(data.selectedSetId, selected, StringComparison.Ordinal))
        {
            data.selectedSetId = selected;
            dirty = true;
        }

        // The version is raised in memory even when nothing is saved here.
        data.version = SettingsVersion;

        if (dirty)
            SaveData(data);
    }

    /// <summary>
    /// Runs on every load. The selection is rewritten only when normalization turns it into a
    /// different fixed character id. An override entry is dropped when it is null, has a blank id,
    /// is not a preset after normalization, or has an id that normalization changes beyond letter
    /// case. Kept entries get a missing bundled path from the catalog and the name migration. The
    /// file is saved only if something changed.
    /// </summary>
    private static void MigrateLegacyFixedCharacterIds(StoreData data)
    {
        if (data == null)
            return;

        var dirty = false;

        var rawSelected = data.selectedSetId ?? string.Empty;
        var normalizedSelected = CharacterSetPresetCatalog.NormalizeFixedCharacterId(rawSelected);
        if (!string.Equals(rawSelected, normalizedSelected, StringComparison.Ordinal)
            && CharacterSetPresetCatalog.IsFixedCharacterId(normalizedSelected))
        {
            data.selectedSetId = normalizedSelected;
            dirty = true;
        }

        if (data.presetOverrides != null && data.presetOverrides.Length > 0)
        {
            var list = new List<CharacterSet>(data.presetOverrides.Length);
            for (var i = 0; i < data.presetOverrides.Length; i++)
            {
                var s = data.presetOverrides[i];
                if (s == null || string.IsNullOrWhiteSpace(s.id))
                {
                    dirty = true;
                    continue;
                }

                var rawId = s.id;
                var normalizedId = CharacterSetPresetCatalog.NormalizeFixedCharacterId(rawId);
                if (!CharacterSetPresetCatalog.IsPresetId(normalizedId))
                {
                    dirty = true;
                    continue;
                }

                // Entries whose id normalizes to a different value are discarded, not renamed.
                // That preset then resolves to its factory values unless another override exists.
                if (!string.Equals(rawId, normalizedId, StringComparison.OrdinalIgnoreCase))
                {
                    dirty = true;
                    continue;
                }

                if (string.IsNullOrWhiteSpace(s.bundledVrmRelativePath))
                {
                    s.bundledVrmRelativePath =
                        CharacterSetPresetCatalog.GetBundledVrmRelativePath(normalizedId);
                    dirty = true;
                }

                if (MigrateLegacyMikuNames(s))
                    dirty = true;

                list.Add(s);
            }

            if (list.Count != data.presetOverrides.Length)
                dirty = true;
            data.presetOverrides = list.ToArray();
        }

        if (dirty)
            SaveData(data);
    }

    /// <summary>
    /// Applies only to the one preset id checked below. In displayName and aiName, it replaces one
    /// exact name string with another and reports whether either field changed.
    /// </summary>
    private static bool MigrateLegacyMikuNames(CharacterSet set)
    {
        if (set == null)
            return false;

        if (!string.Equals(
                CharacterSetPresetCatalog.NormalizeFixedCharacterId(set.id),
                "preset-miku",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var changed = false;
        if (string.Equals(set.displayName, "ミク", StringComparison.Ordinal))
        {
            set.displayName = "ミャー";
            changed = true;
        }

        if (string.Equals(set.aiName, "ミク", StringComparison.Ordinal))
        {
            set.aiName = "ミャー";
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Writes the whole store: it stamps the current version, replaces null arrays, and creates the
    /// folder if needed. A null argument writes defaults. ToJson pretty-prints because of the true
    /// argument, and file errors are not caught, so they reach the caller.
    /// </summary>
    private static void SaveData(StoreData data)
    {
        if (data == null)
            data = new StoreData();
        data.version = SettingsVersion;
        if (data.userSets == null)
            data.userSets = Array.Empty<CharacterSet>();
        if (data.presetOverrides == null)
            data.presetOverrides = Array.Empty<CharacterSet>();

        var path = GetFilePath();
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var json = JsonUtility.ToJson(data, true);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Returns the system instruction text. It first asks CharacterConfigStore to make sure its
    /// copy exists, then reads that copy. If that file is absent, it reads the copy under
    /// StreamingAssets. A missing file or any read error yields an empty string.
    /// </summary>
    private static string TryReadBundledSystemInstruction()
    {
        CharacterConfigStore.EnsureBundledSystemInstructionIfMissing();
        var path = CharacterConfigStore.GetSystemInstructionFilePath();
        if (File.Exists(path))
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch
            {
                return string.Empty;
            }
        }

        var streaming = Path.Combine(Application.streamingAssetsPath, "VrmAiFriend/system_instruction.txt");
        if (!File.Exists(streaming))
            return string.Empty;

        try
        {
            return File.ReadAllText(streaming);
        }
        catch
        {
            return string.Empty;
        }
    }
}
