/*
 * Saves a user name found in a memory-update payload as the stored user name of a character set.
 * TryResolve takes a candidate from the payload's userName field or from its profile entries.
 * Every candidate must pass TryNormalizeExtractedUserName. TryApply writes the name to the set
 * store; when that set is the selected one, it also rewrites the active character config and
 * raises Applied on the main thread. BuildSystemInstructionAppendix reads the saved name back to
 * build prompt text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace VrmAiFriend
{
    /// <summary>
    /// AI記憶パイプラインが抽出したユーザー名を固定キャラ用セットへ保存します。
    /// </summary>
    public static class CompanionMemoryUserNameApplier
    {
        public const int MaxUserNameLength = 40;

        /// <summary>
        /// These are the profile keys accepted as a name, in priority order. TryResolve scans every
        /// entry for one key before it tries the next key.
        /// </summary>
        private static readonly string[] ProfileNameKeys =
        {
            "名前",
            "呼び名",
            "呼び方"
        };

        /// <summary>固定キャラ用セットへ名前を反映したあとに呼ばれます。</summary>
        public static event Action<string, string> Applied;

        /// <summary>記憶更新ペイロードからユーザー名を取り出します。</summary>
        public static bool TryResolve(MemoryUpdatePayload payload, out string userName)
        {
            userName = null;
            if (payload == null)
            {
                return false;
            }

            // The explicit userName field wins over any profile entry whenever it passes
            // normalization.
            if (TryNormalizeExtractedUserName(payload.userName, out userName))
            {
                return true;
            }

            if (payload.profile == null)
            {
                return false;
            }

            // Key order outranks entry order. With profile [{呼び名:"Taro"}, {名前:"Hanako"}], the
            // outer loop looks for "名前" first and returns "Hanako". An entry whose value fails
            // normalization is skipped and the search continues.
            foreach (var key in ProfileNameKeys)
            {
                for (int i = 0; i < payload.profile.Count; i++)
                {
                    var profile = payload.profile[i];
                    if (profile == null)
                    {
                        continue;
                    }

                    if (!string.Equals(profile.key?.Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (TryNormalizeExtractedUserName(profile.value, out userName))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>抽出ペイロードに名前を明示的に書き戻します。</summary>
        public static void EnsureProfileHasName(MemoryUpdatePayload payload, string userName)
        {
            if (payload == null || string.IsNullOrWhiteSpace(userName))
            {
                return;
            }

            // Overwrites the value of the first entry whose trimmed key is "名前", or appends a new
            // entry if none exists. Either way, the name sits under the highest-priority profile
            // key that TryResolve checks.
            payload.profile ??= new List<MemoryProfileEntry>();
            for (int i = 0; i < payload.profile.Count; i++)
            {
                var entry = payload.profile[i];
                if (entry == null ||
                    !string.Equals(entry.key?.Trim(), "名前", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                entry.value = userName;
                return;
            }

            payload.profile.Add(new MemoryProfileEntry
            {
                key = "名前",
                value = userName,
            });
        }

        /// <summary>固定キャラ用セットへ名前を保存し、必要なら読み込み済みアプリへ通知します。</summary>
        public static bool TryApply(string setId, string extractedUserName)
        {
            if (!TryNormalizeExtractedUserName(extractedUserName, out string userName))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(setId))
            {
                return false;
            }

            string normalizedSetId = CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId.Trim());
            // An unknown set returns false here, so nothing is saved for IDs the store cannot
            // find.
            if (!TryGetExistingUserName(normalizedSetId, out string existing))
            {
                return false;
            }

            // The comparison is ordinal, so a change only in letter case still counts as a new
            // name and is saved.
            if (string.Equals(existing, userName, StringComparison.Ordinal))
            {
                return false;
            }

            if (!CharacterSetStore.TryUpdateSetUserName(normalizedSetId, userName))
            {
                Debug.LogWarning($"CompanionMemoryUserNameApplier: セット '{normalizedSetId}' の名前保存に失敗しました。");
                return false;
            }

            // A set that is not selected only needs the set store. The active config and the
            // Applied event concern only the currently selected set.
            if (!IsSelectedSet(normalizedSetId))
            {
                return true;
            }

            if (!TryUpdateActiveConfigUserName(userName))
            {
                Debug.LogWarning("CompanionMemoryUserNameApplier: アクティブ設定の名前保存に失敗しました。");
            }

            // This call is not awaited, so TryApply returns at once and Applied fires later, after
            // the switch to the main thread.
            RaiseAppliedOnMainThreadAsync(normalizedSetId, userName);
            return true;
        }

        public static string BuildSystemInstructionAppendix()
        {
            // Only the user name is needed here; the other loaded fields are discarded.
            if (!CharacterConfigStore.TryLoad(out string userName, out _, out _, out _, out _, out _,
                    out _))
            {
                return string.Empty;
            }

            userName = CharacterConfigStore.NormalizeUserName(userName);
            if (CharacterConfigStore.IsNameUnset(userName))
            {
                return string.Empty;
            }

            // The text starts with two newlines so it can be appended directly after existing
            // instruction text.
            return $"\n\n# ユーザーの名前\n- ユーザーの名前は「{userName}」です。この名前で呼んでください。名前を尋ねないでください。\n";
        }

        public static bool TryNormalizeExtractedUserName(string raw, out string userName)
        {
            userName = null;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            // Trimming happens before the newline check. "Ken\n" becomes "Ken" and passes, while
            // "Ken\nSato" is rejected. A trimmed length of 41 or more also fails.
            string trimmed = raw.Trim();
            if (trimmed.IndexOf('\n') >= 0 || trimmed.IndexOf('\r') >= 0)
            {
                return false;
            }

            if (trimmed.Length > MaxUserNameLength)
            {
                return false;
            }

            if (CharacterConfigStore.IsNameUnset(trimmed))
            {
                return false;
            }

            userName = trimmed;
            return true;
        }

        private static bool TryGetExistingUserName(string setId, out string userName)
        {
            // For the selected set, the active config supplies the current name. If the config
            // cannot be loaded, the stored set is used instead.
            if (IsSelectedSet(setId) &&
                CharacterConfigStore.TryLoad(out string activeName, out _, out _, out _, out _, out _, out _))
            {
                userName = CharacterConfigStore.NormalizeUserName(activeName);
                return true;
            }

            if (!CharacterSetStore.TryGetSet(setId, out var set) || set == null)
            {
                // The out value is set even though false is returned; TryApply discards it in that
                // case.
                userName = "未設定";
                return false;
            }

            userName = CharacterConfigStore.NormalizeUserName(set.userName);
            return true;
        }

        private static bool IsSelectedSet(string setId)
        {
            string selectedSetId = CharacterSetStore.GetSelectedSetId();
            // Both IDs go through the same fixed-character normalization and a case-insensitive
            // compare. IDs that normalize to the same value therefore match regardless of case.
            string normalizedSetId = CharacterSetPresetCatalog.NormalizeFixedCharacterId(setId);
            string normalizedSelectedSetId = CharacterSetPresetCatalog.NormalizeFixedCharacterId(selectedSetId);
            return string.Equals(normalizedSetId, normalizedSelectedSetId, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryUpdateActiveConfigUserName(string userName)
        {
            // Every field is loaded and saved back with only the user name replaced, so the rest
            // of the active config is kept.
            if (!CharacterConfigStore.TryLoad(
                    out _,
                    out string aiName,
                    out string aiGender,
                    out int aiAge,
                    out string otherInstructions,
                    out var personality,
                    out string systemInstruction))
            {
                return false;
            }

            CharacterConfigStore.Save(userName, aiName, aiGender, aiAge, otherInstructions,
                personality, systemInstruction);
            return true;
        }

        /// <summary><see cref="Applied"/> を <c>Awaitable.MainThreadAsync</c> でメインスレッドに揃えてから発火します。</summary>
        private static async Task RaiseAppliedOnMainThreadAsync(string setId, string userName)
        {
            // After this await, execution continues on Unity's main thread, so the handlers of
            // Applied run there.
            await Awaitable.MainThreadAsync();
            Applied?.Invoke(setId, userName);
        }
    }
}
