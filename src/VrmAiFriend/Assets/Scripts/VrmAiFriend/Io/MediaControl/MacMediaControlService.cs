/*
 * Carries out media commands on macOS in one of three ways: system volume calls, AppleScript sent
 * to Music or Spotify through ShellCommandRunner.TryRunAppleScript, or a synthesized media-key
 * CGEvent as the last resort. TryExecute dispatches each action. Transport requests go through
 * TryTransport, which may first launch Music. It then tries query-driven playback of a playlist,
 * track or artist, then plain Spotify and Music commands. It falls back to the media key only when
 * no target was named or the verb is not a play verb. Every member except TryExecute is static, no
 * mutable state is shared, and script runs and launch polling block the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Every operation reports a bool plus a message string. For GetNowPlaying and GetShuffle the
/// success message is a unit-separator encoded record, which the public TryParseNowPlayingMessage
/// and TryParseGetShuffleMessage decode again.
/// </summary>
public sealed class MacMediaControlService : IMediaControlService
{
    /// <summary>
    /// PostMediaKeyOnce shifts these key type codes into the upper bits of the event's data value.
    /// The Play code is also used for the Pause and PlayPause actions, so the media key fallback
    /// for those three verbs is the same key.
    /// </summary>
    private const int NxKeyTypePlay = 16;
    private const int NxKeyTypeNext = 17;
    private const int NxKeyTypePrevious = 18;
    // AppleScript 1 本あたり（オートメーション／自動操作の許可ダイアログを含む）
    private const int ScriptTimeoutMs = 12000;
    /// <summary>
    /// This is the total wait budget, counted in poll intervals rather than wall time. 8000 / 250
    /// gives at most 32 polls, and each poll runs its own probe script, so the real wait can run
    /// longer.
    /// </summary>
    private const int MusicLaunchWaitTimeoutMs = 8000;
    private const int MusicLaunchPollIntervalMs = 250;
    /// <summary>
    /// Artist playback deletes any user playlist with exactly this name and recreates it on every
    /// request. A user playlist that happens to share the name is replaced.
    /// </summary>
    private const string ArtistLibraryTempPlaylistName = "VrmAiFriend Artist";

    /// <summary>
    /// These names are compared case-insensitively. They are dropped from the playlist listing and
    /// skipped during best-match picking, so a playlist query can never resolve to one of them;
    /// they also serve as candidate hints.
    /// </summary>
    private static readonly string[] ExcludedPlaylistNames =
    {
        "ミュージック",
        "Music",
        "Library",
        "ライブラリ",
        "最近追加した項目",
        "Recently Added",
        "ミュージックビデオ",
        "Music Videos"
    };

    /// <summary>
    /// Each transport action is mapped to one verb. The verb picks the Spotify command and the
    /// Music command block, and only Play and PlayPause trigger the Music launch, query matching
    /// and the post-play state check.
    /// </summary>
    private enum TransportVerb
    {
        Play,
        Pause,
        PlayPause,
        Next,
        Previous
    }
    /// <summary>
    /// These are passed to CGEventSetType and CGEventPost when the media key event is built and
    /// posted.
    /// </summary>
    private const uint NsEventTypeSystemDefined = 14;
    private const uint CgHidEventTap = 0;

    /// <summary>
    /// These CoreGraphics functions are bound by absolute framework path, so they resolve only on
    /// macOS. PostMediaKeyOnce calls them on a single event handle in a fixed order: create, set
    /// type, set flags, set fields, post.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern IntPtr CGEventCreate(IntPtr source);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern void CGEventSetType(IntPtr cgEvent, uint type);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern void CGEventSetFlags(IntPtr cgEvent, ulong flags);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern void CGEventSetIntegerValueField(IntPtr cgEvent, int field, long value);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern void CGEventPost(uint tap, IntPtr cgEvent);

    /// <summary>
    /// Releases the CGEvent created by CGEventCreate; PostMediaKeyOnce calls it in a finally block
    /// so the handle is freed even if a setter or the post throws.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern void CFRelease(IntPtr cf);

    /// <summary>
    /// Only transport actions use query, kind, artist and shuffle, and only SetVolume uses
    /// volumePercent. ShuffleOn and ShuffleOff ignore the shuffle argument. Any exception thrown by
    /// the helpers is caught below and turned into a false result whose message is the exception
    /// text, so callers never see an exception from this method.
    /// </summary>
    public bool TryExecute(MediaAction action, string query, string kind, string artist, int? volumePercent, bool? shuffle, out string message)
    {
        message = null;
        try
        {
            switch (action)
            {
                // The relative volume steps are fixed at 6 percentage points. TryAdjustVolume
                // clamps the result to 0..100.
                case MediaAction.VolumeUp:
                    return TryAdjustVolume(6, out message);
                case MediaAction.VolumeDown:
                    return TryAdjustVolume(-6, out message);
                case MediaAction.SetVolume:
                    return TrySetVolumeAbsolute(volumePercent, out message);
                case MediaAction.GetVolume:
                    return TryGetVolumeLevel(out message);
                case MediaAction.MuteToggle:
                    return TryToggleMute(out message);
                // The three play verbs share the Play key code, so they differ only in which
                // AppleScript command is attempted before the media key.
                case MediaAction.PlayPause:
                    return TryTransport(
                        NxKeyTypePlay,
                        TransportVerb.PlayPause,
                        query,
                        kind,
                        artist,
                        shuffle,
                        out message);
                case MediaAction.Play:
                    return TryTransport(
                        NxKeyTypePlay,
                        TransportVerb.Play,
                        query,
                        kind,
                        artist,
                        shuffle,
                        out message);
                case MediaAction.Pause:
                    return TryTransport(
                        NxKeyTypePlay,
                        TransportVerb.Pause,
                        query,
                        kind,
                        artist,
                        shuffle,
                        out message);
                case MediaAction.Next:
                    return TryTransport(
                        NxKeyTypeNext,
                        TransportVerb.Next,
                        query,
                        kind,
                        artist,
                        shuffle,
                        out message);
                case MediaAction.Previous:
                    return TryTransport(
                        NxKeyTypePrevious,
                        TransportVerb.Previous,
                        query,
                        kind,
                        artist,
                        shuffle,
                        out message);
                case MediaAction.ShuffleOn:
                    // Passing false as the second argument means no play step is added to the
                    // shuffle script. Turning shuffle on therefore does not start playback.
                    return TrySetShuffle(true, false, out message);
                case MediaAction.ShuffleOff:
                    return TrySetShuffle(false, false, out message);
                case MediaAction.GetNowPlaying:
                    return TryGetNowPlaying(out message);
                case MediaAction.GetShuffle:
                    return TryGetShuffle(out message);
                default:
                    message = "unknown action";
                    return false;
            }
        }
        catch (Exception ex)
        {
            // The exception text becomes the caller-visible message, and a warning with the same
            // text is logged.
            message = ex.Message;
            Debug.LogWarning("MacMediaControlService: 失敗 → " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The flow runs in a fixed order. First, for play verbs, Music is launched if neither Music
    /// nor Spotify is running. Next the AppleScript route is tried, and its success ends the call.
    /// After that, a named query with a play verb fails with a candidate hint. Only then is the
    /// media key posted. A new step placed after the AppleScript attempt must keep the query check
    /// ahead of the media key.
    /// </summary>
    private static bool TryTransport(
        int nxKeyType,
        TransportVerb verb,
        string query,
        string kind,
        string artist,
        bool? shuffle,
        out string message)
    {
        // Only play verbs may start Music. If Spotify is already running, Music is not launched,
        // and the later AppleScript steps try Spotify first for unnamed requests.
        if (verb == TransportVerb.Play || verb == TransportVerb.PlayPause)
        {
            string launchError;
            bool musicStarted = IsApplicationRunning("Music");
            if (!musicStarted && !IsApplicationRunning("Spotify"))
            {
                // A launch failure or timeout ends the request here with the launch message, so
                // nothing is played and no media key is sent.
                if (!TryEnsureMusicLaunched(out launchError))
                {
                    message = launchError;
                    return false;
                }
            }
        }

        // 起動・起動待ちの後に AppleScript で再生する
        if (TryAppleScriptTransport(verb, query, kind, artist, shuffle, out string app, out string detail))
        {
            // プレイリスト名 or 曲名を指定した場合はメディアキーを送らない
            // （メディアキーは現在の再生状態をトグルするだけなので、
            //   「項目の再生」と「前の状態の再生トグル」が干渉して
            //   ・再生中なのに Play すると停止する
            //   ・停止中なのに Play すると再生できない
            //   といった副作用が発生する）。
            // query=null でも AppleScript で操作できた場合はメディアキーを併送しない（同じ操作が二重に効くため）。
            message = $"controlled {app} via AppleScript";
            // Example: after a playlist match the message reads "controlled Music via AppleScript
            // (playlist=Name,score=204)".
            if (!string.IsNullOrEmpty(detail))
            {
                message += $" ({detail})";
            }
            return true;
        }

        // AppleScript でトランスポートを叩けないが、再生対象（プレイリスト名 or 曲 名）を指定していた場合は
        // メディアキーへのフォールバックは「前の曲を再開する」といった誤動作を防ぐため、
        // 絶対に行わない。AppleScript 到達不能の場合のみ例外的に CGEvent を送る。
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Pause, Next and Previous with a query do not stop here. TryAppleScriptTransport
            // ignores their query for Spotify and Music refuses them, so they continue to the
            // media key below.
            if (verb == TransportVerb.Play || verb == TransportVerb.PlayPause)
            {
                // The message has the form "no match for query: X (kind=track); candidates=A|B".
                // The kind part is added only when kind is non-empty, and the candidates part only
                // when the hint lists at least one playlist.
                string hint = BuildFailureCandidatesHint(query, kind, artist);
                message = $"no match for query: {query}";
                if (!string.IsNullOrEmpty(kind))
                {
                    message += $" (kind={kind})";
                }
                if (!string.IsNullOrEmpty(hint))
                {
                    message += "; candidates=" + hint;
                }
                return false;
            }
        }

        // AppleScript で再生対象を検出できない or 指定なし、の場合のみメディアキーにフォールバック
        if (TryPostMediaKey(nxKeyType))
        {
            // The media key is posted blind, so success only means the two events were posted
            // without an exception, not that any player reacted.
            message = "media key sent (no controllable Music/Spotify session; grant Automation for Unity if apps are running)";
            return true;
        }

        // This is reached only when TryPostMediaKey caught an exception from the CGEvent calls.
        message = "media control failed";
        return false;
    }

    /// <summary>
    /// The app name is escaped and embedded in a probe script that prints "yes" or "no". Only a
    /// trimmed, case-insensitive "yes" counts as running.
    /// </summary>
    private static bool IsApplicationRunning(string appName)
    {
        if (string.IsNullOrEmpty(appName))
        {
            return false;
        }

        string probe =
            $"if application \"{EscapeAppleScriptString(appName)}\" is running then\n" +
            "  return \"yes\"\n" +
            "end if\n" +
            "return \"no\"\n";

        // The 3000 ms limit keeps the probe short. A failed or timed-out run is treated as not
        // running, which for Music leads TryEnsureMusicLaunched to attempt a launch.
        if (!ShellCommandRunner.TryRunAppleScript(probe, 3000, out string stdout, out _))
        {
            return false;
        }

        return string.Equals((stdout ?? string.Empty).Trim(), "yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Music が起動していなければ起動し、起動完了までポーリングして待ちます。
    /// </summary>
    private static bool TryEnsureMusicLaunched(out string message)
    {
        message = null;

        // This repeats the check TryTransport already made, so the method also works when called
        // without a prior probe.
        if (IsApplicationRunning("Music"))
        {
            return true;
        }

        // Script errors, such as a denied Automation permission, are caught inside the script and
        // returned as "err:" plus the text. That gives two failure channels: the runner failing,
        // and a successful run that reports an error.
        string script =
            "try\n" +
            "  tell application \"Music\" to launch\n" +
            "  return \"ok\"\n" +
            "on error errMsg\n" +
            "  return \"err:\" & errMsg\n" +
            "end try\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string launchOut, out string launchError))
        {
            message = "Music を起動できませんでした。システム設定の Automation（自動操作）許可を確認してください";
            if (!string.IsNullOrEmpty(launchError))
            {
                Debug.LogWarning("MacMediaControlService: Music launch 失敗 → " + launchError);
            }
            return false;
        }

        string output = (launchOut ?? string.Empty).Trim();
        // Only the "err:" prefix marks a failure. Any other output, including an empty string, is
        // treated as a sent launch and moves on to polling.
        if (output.StartsWith("err:", StringComparison.OrdinalIgnoreCase))
        {
            message = "Music を起動できませんでした。システム設定の Automation（自動操作）許可を確認してください";
            Debug.LogWarning("MacMediaControlService: Music launch スクリプトエラー → " + output);
            return false;
        }

        // launch コマンド送信後も非同期で起動するので is running になるまで待つ
        for (int waited = 0; waited < MusicLaunchWaitTimeoutMs; waited += MusicLaunchPollIntervalMs)
        {
            // The 400 ms pause after Music reports running gives the freshly launched app time
            // before the playback scripts talk to it. Removing it makes the first script run
            // against an app that may not yet accept commands.
            if (IsApplicationRunning("Music"))
            {
                System.Threading.Thread.Sleep(400);
                return true;
            }
            // Sleep blocks the calling thread. On a worst-case timeout this loop holds it for the
            // full budget plus the time spent in each probe.
            System.Threading.Thread.Sleep(MusicLaunchPollIntervalMs);
        }

        // This is reached after all 32 polls fail to see Music running. The request then fails
        // without trying AppleScript or the media key.
        message = "Music の起動が完了しませんでした。しばらくしてからもう一度試すか、Automation 許可を確認してください";
        Debug.LogWarning("MacMediaControlService: Music launch タイムアウト");
        return false;
    }

    /// <summary>
    /// A media key press is a down event followed by an up event. An exception from either post,
    /// including the null-event case, is logged and reported as false instead of propagating.
    /// </summary>
    private static bool TryPostMediaKey(int keyType)
    {
        try
        {
            PostMediaKeyOnce(keyType, keyDown: true);
            PostMediaKeyOnce(keyType, keyDown: false);
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("MacMediaControlService: CGEvent 失敗 → " + ex.Message);
            return false;
        }
    }

    private static void PostMediaKeyOnce(int keyType, bool keyDown)
    {
        // Down and up events differ only in these flag values and in the modifier flags below, so
        // one method builds both.
        int flags = keyDown ? 0xA : 0xB;
        // Worked example for Play key down: 16 << 16 is 0x100000 and 0xA << 8 is 0xA00, so data1
        // is 0x100A00, which is 1051136.
        long data1 = ((long)keyType << 16) | ((long)flags << 8);
        ulong modifierFlags = keyDown ? 0xA00UL : 0xB00UL;

        // A zero handle is turned into an exception so TryPostMediaKey reports failure. Without
        // the check the setters would receive a null event.
        IntPtr cgEvent = CGEventCreate(IntPtr.Zero);
        if (cgEvent == IntPtr.Zero)
        {
            throw new InvalidOperationException("CGEventCreate returned null");
        }

        try
        {
            CGEventSetType(cgEvent, NsEventTypeSystemDefined);
            CGEventSetFlags(cgEvent, modifierFlags);
            // The two integer fields are set by raw field number. The second one carries the
            // packed data1 value computed above.
            CGEventSetIntegerValueField(cgEvent, 55, 8L);
            CGEventSetIntegerValueField(cgEvent, 149, data1);
            CGEventPost(CgHidEventTap, cgEvent);
        }
        finally
        {
            // The event is released even when posting throws, so every event that was created is
            // freed exactly once.
            CFRelease(cgEvent);
        }
    }

    /// <summary>
    /// A play verb with a non-empty query is resolved against the Music library only, and it
    /// returns false on no match without touching Spotify. All other requests try Spotify first and
    /// then Music. appUsed names the app that accepted the command, and detail carries that
    /// helper's description.
    /// </summary>
    private static bool TryAppleScriptTransport(
        TransportVerb verb,
        string query,
        string kind,
        string artist,
        bool? shuffle,
        out string appUsed,
        out string detail)
    {
        appUsed = null;
        detail = null;

        if (!string.IsNullOrWhiteSpace(query) &&
            (verb == TransportVerb.Play || verb == TransportVerb.PlayPause))
        {
            // Unrecognised or blank kinds normalise to null and take the branch that tries a
            // playlist first, then a track. Artist-wide playback happens only when kind is exactly
            // "artist" after trimming and lowercasing.
            string normalizedKind = NormalizeMediaKind(kind);
            if (normalizedKind == "playlist")
            {
                if (TryPlayMusicPlaylist(query, shuffle, out detail))
                {
                    appUsed = "Music";
                    return true;
                }
            }
            else if (normalizedKind == "track")
            {
                if (TryPlayMusicTrack(query, artist, shuffle, out detail))
                {
                    appUsed = "Music";
                    return true;
                }
            }
            else if (normalizedKind == "artist")
            {
                if (TryPlayMusicArtistAllLibraryTracks(query, shuffle, out detail))
                {
                    appUsed = "Music";
                    return true;
                }
            }
            else
            {
                // kind 不明: プレイリスト → 曲名
                if (TryPlayMusicPlaylist(query, shuffle, out detail))
                {
                    appUsed = "Music";
                    return true;
                }
                // A playlist whose name contains the query wins over a track with the same name,
                // because the playlist attempt runs first.
                if (TryPlayMusicTrack(query, artist, shuffle, out detail))
                {
                    appUsed = "Music";
                    return true;
                }
            }
            // 再生対象を指定している場合は Spotify / 通常の Music 操作に切り替えない
            return false;
        }

        // Spotify is preferred whenever its script reports "ok", so with both apps running an
        // unnamed Play goes to Spotify.
        if (TryControlSpotify(verb, out detail))
        {
            appUsed = "Spotify";
            return true;
        }

        // TryControlMusic refuses non-empty queries, so Pause, Next or Previous with a query can
        // only succeed through Spotify.
        if (TryControlMusic(verb, query, out detail))
        {
            appUsed = "Music";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns "playlist", "track" or "artist" for those words in any case and with surrounding
    /// whitespace, and null for anything else, including null or blank input.
    /// </summary>
    private static string NormalizeMediaKind(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            return null;
        }

        // Example: " Playlist " becomes "playlist", while "album" returns null.
        string k = kind.Trim().ToLowerInvariant();
        if (k == "playlist" || k == "track" || k == "artist")
        {
            return k;
        }

        return null;
    }

    /// <summary>
    /// The script returns "none" when Spotify is not running or when the command raises an error
    /// inside the try block. Both cases yield false so the caller moves on to Music.
    /// </summary>
    private static bool TryControlSpotify(TransportVerb verb, out string detail)
    {
        detail = null;
        string command = SpotifyCommand(verb);
        if (command == null)
        {
            return false;
        }

        // Spotify is never launched here. The command runs only inside the is-running check, so a
        // closed Spotify simply returns "none".
        string script =
            "try\n" +
            "  if application \"Spotify\" is running then\n" +
            $"    tell application \"Spotify\" to {command}\n" +
            "    return \"ok\"\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out string error))
        {
            if (!string.IsNullOrEmpty(error))
            {
                Debug.LogWarning("MacMediaControlService: Spotify AppleScript 失敗 → " + error);
            }
            return false;
        }

        // On success detail holds the command text, for example "next track".
        if (string.Equals((stdout ?? string.Empty).Trim(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            detail = command;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null only for a verb outside the five listed, which makes TryControlSpotify fail
    /// without running a script. TryControlMusic also reuses these strings as its detail text.
    /// </summary>
    private static string SpotifyCommand(TransportVerb verb)
    {
        switch (verb)
        {
            case TransportVerb.Play: return "play";
            case TransportVerb.Pause: return "pause";
            case TransportVerb.PlayPause: return "playpause";
            case TransportVerb.Next: return "next track";
            case TransportVerb.Previous: return "previous track";
            default: return null;
        }
    }

    /// <summary>
    /// On success the message is the raw "now_playing", artist, title record, still joined by unit
    /// separators. Callers split it with TryParseNowPlayingMessage.
    /// </summary>
    private static bool TryGetNowPlaying(out string message)
    {
        message = null;

        // 区切り文字に US (U+001F) を使い、stdout を "now_playing US artist US name" の形式で返す。
        // TryParseNowPlayingMessage が分解する
        const string script =
            "try\n" +
            "  if application \"Music\" is running then\n" +
            "    tell application \"Music\"\n" +
            "      if player state is stopped then return \"none\"\n" +
            "      try\n" +
            "        set t to current track\n" +
            "        set delim to ASCII character 31\n" +
            "        set a to artist of t as text\n" +
            "        set n to name of t as text\n" +
            "        return \"now_playing\" & delim & a & delim & n\n" +
            "      on error\n" +
            "        return \"none\"\n" +
            "      end try\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        // A failed run reports the runner's error text, or a generic message when no error text
        // was given.
        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out string error))
        {
            message = string.IsNullOrEmpty(error) ? "Music now playing query failed" : error;
            if (!string.IsNullOrEmpty(error))
            {
                Debug.LogWarning("MacMediaControlService: now playing 失敗 → " + error);
            }
            return false;
        }

        // A stopped player, an error reading the current track, and a closed Music all come back
        // as "none". All three give the same not-playing message.
        string raw = (stdout ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(raw) || string.Equals(raw, "none", StringComparison.OrdinalIgnoreCase))
        {
            message = "Music が起動していないか、再生中の曲がありません";
            return false;
        }

        // This validates the record format before returning it, so callers only receive a message
        // that parses, with a non-blank artist or title.
        if (!TryParseNowPlayingMessage(raw, out _, out _))
        {
            message = "Music が起動していないか、再生中の曲がありません";
            return false;
        }

        message = raw;
        return true;
    }

    /// <summary>
    /// A null shuffle yields an empty block, so the player's current shuffle setting is left alone.
    /// Callers splice the block in before the play command so the setting takes effect before
    /// playback starts.
    /// </summary>
    private static string BuildMusicShuffleAppleScriptBlock(bool? shuffle)
    {
        if (!shuffle.HasValue)
        {
            return string.Empty;
        }

        // Setting the shuffle mode to songs sits in its own try, so a failure there does not stop
        // shuffle from being enabled or disabled.
        string onValue = shuffle.Value ? "true" : "false";
        return
            "      try\n" +
            "        set shuffle mode to songs\n" +
            "      end try\n" +
            $"      set shuffle enabled to {onValue}\n";
    }

    /// <summary>
    /// The probes run in priority order: Music playing, then Spotify playing, then Music merely
    /// running, then Spotify merely running. With both apps open, the one actually playing is
    /// reported. Each step runs one or more separate scripts, so a miss costs several script runs.
    /// </summary>
    private static bool TryGetShuffle(out string message)
    {
        message = null;

        // 再生中アプリのシャッフルを優先（Music と Spotify の両方が動いていても間違えない）
        if (IsApplicationRunning("Music") &&
            IsMusicPlaying(out _) &&
            TryReadMusicShuffleEnabled(out bool musicShuffleWhilePlaying))
        {
            message = BuildGetShuffleWireMessage("Music", musicShuffleWhilePlaying);
            return true;
        }

        // This returns false both when Spotify is not running and when it is running but not
        // playing, so paused Spotify is picked up only by the later running-only check.
        if (TryReadSpotifyShuffleIfPlaying(out bool spotifyShuffleWhilePlaying))
        {
            message = BuildGetShuffleWireMessage("Spotify", spotifyShuffleWhilePlaying);
            return true;
        }

        // This is reached when Music is not playing, or when its shuffle state could not be read
        // while it was playing.
        if (IsApplicationRunning("Music") && TryReadMusicShuffleEnabled(out bool musicShuffle))
        {
            message = BuildGetShuffleWireMessage("Music", musicShuffle);
            return true;
        }

        // If both running-only checks fail, neither app is considered running, even if one exists
        // but refused the scripts.
        if (TryReadSpotifyShuffleEnabled(out bool spotifyShuffle))
        {
            message = BuildGetShuffleWireMessage("Spotify", spotifyShuffle);
            return true;
        }

        message = "Music または Spotify が起動していません";
        return false;
    }

    /// <summary>
    /// アプリ種別＋シャッフル状態を US 区切りのメッセージに組み立てる。
    /// 例: "get_shuffle\u001FMusic\u001Ftrue"
    /// </summary>
    private static string BuildGetShuffleWireMessage(string app, bool enabled)
    {
        // The app name is inserted as is, so a name containing the unit separator would break
        // TryParseGetShuffleMessage's field split.
        return "get_shuffle\u001F" + app + "\u001F" + (enabled ? "true" : "false");
    }

    /// <summary>
    /// <see cref="TryGetShuffle"/> の出力をパースする。
    /// </summary>
    public static bool TryParseGetShuffleMessage(string message, out bool enabled, out string app)
    {
        enabled = false;
        app = null;
        if (string.IsNullOrEmpty(message))
        {
            return false;
        }
        // The message must have at least three fields with the first exactly "get_shuffle",
        // compared case-sensitively. Extra fields are ignored.
        string[] parts = message.Split('\u001F');
        if (parts.Length < 3)
        {
            return false;
        }
        if (!string.Equals(parts[0], "get_shuffle", StringComparison.Ordinal))
        {
            return false;
        }
        app = parts[1] ?? string.Empty;
        // The state is trimmed and matched case-insensitively. Anything other than true or false
        // makes the parse fail, even though app has already been set.
        string state = (parts[2] ?? string.Empty).Trim();
        if (string.Equals(state, "true", StringComparison.OrdinalIgnoreCase))
        {
            enabled = true;
            return true;
        }
        if (string.Equals(state, "false", StringComparison.OrdinalIgnoreCase))
        {
            enabled = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reads Music's shuffle flag as text. "none" (Music closed or error) and any other non-boolean
    /// output make TryParseAppleScriptBool fail, which this method reports as false.
    /// </summary>
    private static bool TryReadMusicShuffleEnabled(out bool enabled)
    {
        enabled = false;
        const string script =
            "try\n" +
            "  if application \"Music\" is running then\n" +
            "    tell application \"Music\"\n" +
            "      return shuffle enabled as text\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out _))
        {
            return false;
        }

        return TryParseAppleScriptBool((stdout ?? string.Empty).Trim(), out enabled);
    }

    /// <summary>
    /// The is-playing condition lives inside the script, so a paused or stopped Spotify returns
    /// "none" and the caller moves on to the next probe.
    /// </summary>
    private static bool TryReadSpotifyShuffleIfPlaying(out bool enabled)
    {
        enabled = false;
        const string script =
            "try\n" +
            "  if application \"Spotify\" is running then\n" +
            "    tell application \"Spotify\"\n" +
            "      if player state is playing then\n" +
            "        return shuffling as text\n" +
            "      end if\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out _))
        {
            return false;
        }

        // "none" is rejected here explicitly, although TryParseAppleScriptBool would reject it as
        // well.
        string output = (stdout ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(output) || string.Equals(output, "none", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return TryParseAppleScriptBool(output, out enabled);
    }

    /// <summary>
    /// The separate running probe is an extra script run before the read. The read script checks
    /// running again, so the result is the same if Spotify quits in between.
    /// </summary>
    private static bool TryReadSpotifyShuffleEnabled(out bool enabled)
    {
        enabled = false;
        if (!IsApplicationRunning("Spotify"))
        {
            return false;
        }

        const string script =
            "try\n" +
            "  if application \"Spotify\" is running then\n" +
            "    tell application \"Spotify\"\n" +
            "      return shuffling as text\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out _))
        {
            return false;
        }

        string output = (stdout ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(output) || string.Equals(output, "none", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return TryParseAppleScriptBool(output, out enabled);
    }

    /// <summary>
    /// Accepts only "true" or "false", case-insensitive after trimming. On "false" value keeps its
    /// initial false and the method still returns true; every other input returns false.
    /// </summary>
    private static bool TryParseAppleScriptBool(string raw, out bool value)
    {
        value = false;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        string normalized = raw.Trim();
        if (string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase))
        {
            value = true;
            return true;
        }

        if (string.Equals(normalized, "false", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// 現在再生中の曲の "artist" / "title" を、Music の tell 区から返す US 区切り文字列から
    /// 取り扱いやすい形に分解する（"now_playing\u001F<artist>\u001F<title>"）。
    /// </summary>
    public static bool TryParseNowPlayingMessage(string message, out string artist, out string title)
    {
        artist = null;
        title = null;
        if (string.IsNullOrEmpty(message))
        {
            return false;
        }
        // Splitting on the unit separator gives the tag, the artist, and the title.
        string[] parts = message.Split('\u001F');
        if (parts.Length < 3)
        {
            return false;
        }
        if (!string.Equals(parts[0], "now_playing", StringComparison.Ordinal))
        {
            return false;
        }
        artist = parts[1] ?? string.Empty;
        title = parts[2] ?? string.Empty;
        // Titles that themselves contain the separator are rejoined. For example, parts
        // ["now_playing","A","B","C"] give artist "A" and title "B" + US + "C".
        if (parts.Length > 3)
        {
            title = string.Join("\u001F", parts, 2, parts.Length - 2);
        }
        // The parse succeeds when either field has text, so a track with an empty artist but a
        // title still counts.
        return !string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(artist);
    }

    /// <summary>
    /// Spotify is tried first and Music only if Spotify's script did not return "ok". With both
    /// running, only Spotify's shuffle changes.
    /// </summary>
    private static bool TrySetShuffle(bool enabled, bool ensurePlaying, out string message)
    {
        if (TrySetSpotifyShuffle(enabled, ensurePlaying, out string spotifyDetail))
        {
            message = $"controlled Spotify via AppleScript ({spotifyDetail})";
            return true;
        }

        if (TrySetMusicShuffle(enabled, ensurePlaying, out string musicDetail))
        {
            message = $"controlled Music via AppleScript ({musicDetail})";
            return true;
        }

        message = "Music または Spotify が起動していません";
        return false;
    }

    /// <summary>
    /// The script sets shuffling and optionally plays, all inside a try. An error there skips the
    /// "ok" return, so the method reports false rather than a partial change.
    /// </summary>
    private static bool TrySetSpotifyShuffle(bool enabled, bool ensurePlaying, out string detail)
    {
        detail = null;
        string onValue = enabled ? "true" : "false";
        // The play step has its own try, so a failed play does not undo or fail the shuffle
        // change.
        string playStep = ensurePlaying
            ? "      try\n        play\n      end try\n"
            : string.Empty;
        string script =
            "try\n" +
            "  if application \"Spotify\" is running then\n" +
            "    tell application \"Spotify\"\n" +
            $"      set shuffling to {onValue}\n" +
            playStep +
            "    end tell\n" +
            "    return \"ok\"\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out string error))
        {
            if (!string.IsNullOrEmpty(error))
            {
                Debug.LogWarning("MacMediaControlService: Spotify shuffle 失敗 → " + error);
            }
            return false;
        }

        if (!string.Equals((stdout ?? string.Empty).Trim(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The detail mentions play only when shuffle is being turned on. With ensurePlaying true
        // and enabled false the play step still runs, but the detail just says "shuffle off".
        detail = enabled ? (ensurePlaying ? "shuffle on; play" : "shuffle on") : "shuffle off";
        return true;
    }

    /// <summary>
    /// Sets Music's shuffle mode and flag. When ensurePlaying is true, it also starts playback if
    /// the player is not already playing, retrying a bare play if reading the player state fails.
    /// </summary>
    private static bool TrySetMusicShuffle(bool enabled, bool ensurePlaying, out string detail)
    {
        detail = null;
        string onValue = enabled ? "true" : "false";
        // Checking the player state first avoids calling play on a track that is already playing.
        string playStep = ensurePlaying
            ? "      try\n" +
              "        if player state is not playing then\n" +
              "          play\n" +
              "        end if\n" +
              "      on error\n" +
              "        try\n" +
              "          play\n" +
              "        end try\n" +
              "      end try\n"
            : string.Empty;
        string script =
            "try\n" +
            "  if application \"Music\" is running then\n" +
            "    tell application \"Music\"\n" +
            "      try\n" +
            "        set shuffle mode to songs\n" +
            "      end try\n" +
            $"      set shuffle enabled to {onValue}\n" +
            playStep +
            "    end tell\n" +
            "    return \"ok\"\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out string error))
        {
            if (!string.IsNullOrEmpty(error))
            {
                Debug.LogWarning("MacMediaControlService: Music shuffle 失敗 → " + error);
            }
            return false;
        }

        if (!string.Equals((stdout ?? string.Empty).Trim(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        detail = enabled ? (ensurePlaying ? "shuffle on; play" : "shuffle on") : "shuffle off";
        return true;
    }

    /// <summary>
    /// The steps run in order: list the user playlists, pick the best name that contains the query
    /// (score at least 100), reject excluded names, play by exact name, then re-score the name
    /// Music reports. The last step catches a play that landed on a different playlist.
    /// </summary>
    private static bool TryPlayMusicPlaylist(string query, bool? shuffle, out string detail)
    {
        detail = null;

        // An empty playlist list also lands here. With no error text, nothing is logged.
        if (!TryListMusicUserPlaylists(out string[] playlistNames, out string listError))
        {
            if (!string.IsNullOrEmpty(listError))
            {
                Debug.LogWarning("MacMediaControlService: プレイリスト一覧失敗 → " + listError);
            }
            return false;
        }

        // requireContains drops every candidate below 100, so only exact, prefix, substring or
        // alias matches can win. Example: query "jazz" against "Jazz Night" scores 204 and against
        // "My Jazz" scores 104.
        if (!TryPickBestNameMatch(query, playlistNames, requireContains: true, out string bestName, out int score))
        {
            Debug.Log($"MacMediaControlService: プレイリスト未一致 query='{query}' candidates={playlistNames.Length}");
            return false;
        }
        // TryPickBestNameMatch already skips excluded names, so this is a second guard before
        // anything is played.
        if (IsExcludedPlaylistName(bestName))
        {
            return false;
        }

        if (!TryPlayMusicPlaylistByExactName(bestName, shuffle, out string playedName, out string playError))
        {
            if (!string.IsNullOrEmpty(playError))
            {
                Debug.LogWarning("MacMediaControlService: Music playlist 再生失敗 → " + playError);
            }
            return false;
        }

        // The name returned by the script must still score at least 100 against the query;
        // otherwise the request fails even though playback may have started.
        if (!NameMatchesQuery(playedName, query))
        {
            Debug.LogWarning($"MacMediaControlService: 再生結果がクエリと不一致 query='{query}' played='{playedName}'");
            return false;
        }

        // The score is the integer from ScoreNameMatch, for example "playlist=Jazz
        // Night,score=204,shuffle=on".
        detail = $"playlist={playedName},score={score}";
        if (shuffle.HasValue)
        {
            detail += shuffle.Value ? ",shuffle=on" : ",shuffle=off";
        }
        return true;
    }

    // プレイリスト名（完全一致）で再生を起動する。失敗は errorMessage に理由を返す。
    private static bool TryPlayMusicPlaylistByExactName(
        string playlistName,
        bool? shuffle,
        out string playedName,
        out string errorMessage)
    {
        playedName = null;
        errorMessage = null;

        // The name is escaped before being placed inside the quoted literal, so quotes or
        // backslashes in a playlist name do not end the string early.
        string playlistLit = EscapeAppleScriptString(playlistName);
        string shuffleBlock = BuildMusicShuffleAppleScriptBlock(shuffle);
        string script =
            "try\n" +
            "  if application \"Music\" is running then\n" +
            "    tell application \"Music\"\n" +
            shuffleBlock +
            $"      set targetPlaylist to first playlist whose name is \"{playlistLit}\"\n" +
            "      play targetPlaylist\n" +
            "      delay 0.4\n" +
            "      return \"ok:\" & (name of targetPlaylist)\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        // On a runner failure the runner's error text flows straight into errorMessage.
        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out errorMessage))
        {
            return false;
        }

        string output = (stdout ?? string.Empty).Trim();
        // Any output not starting with "ok", including "none" when Music is closed or the lookup
        // errored, is treated as failure and returned as the error text.
        if (!output.StartsWith("ok", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = output;
            return false;
        }

        // Example: "ok:Road Trip" becomes "Road Trip". A bare "ok" or "ok:" falls back to the
        // requested name.
        playedName = output.Length > 3 ? output.Substring(3).TrimStart(':') : playlistName;
        return true;
    }

    /// <summary>
    /// With an artist filter, a single combined name-and-artist lookup decides the result.
    /// Otherwise each search variant is run through Music's library search, the returned names are
    /// scored against the full query, the best name at or above 0.58 is played, and the played
    /// title is scored again before success is reported.
    /// </summary>
    private static bool TryPlayMusicTrack(string query, string artistFilter, bool? shuffle, out string detail)
    {
        detail = null;

        // With an artist given there is no fuzzy variant search. A miss here fails the track
        // attempt outright.
        if (!string.IsNullOrWhiteSpace(artistFilter))
        {
            if (TryPlayMusicTrackByNameAndArtist(query, artistFilter, shuffle, out string playedName, out string playedArtist, out string pairError))
            {
                detail = $"track={playedName},artist={playedArtist}";
                if (shuffle.HasValue)
                {
                    detail += shuffle.Value ? ",shuffle=on" : ",shuffle=off";
                }
                return true;
            }
            Debug.LogWarning($"MacMediaControlService: 曲+アーティスト未一致 query='{query}' artist='{artistFilter}' → {pairError}");
            return false;
        }

        List<string> variants = new List<string>(BuildMediaSearchVariants(query));
        // Longer variants are searched first, because they are more specific and can end the loop
        // early once a candidate reaches 0.72.
        variants.Sort((a, b) => b.Length.CompareTo(a.Length));

        string bestTrack = null;
        string bestVariant = null;
        // The best score starts at 0 and only rises on a strictly higher score, so among equal
        // scores the first variant to reach it is kept.
        double bestTrackScore = 0;

        foreach (string variant in variants)
        {
            // The first pass skips weak variants. They are searched only in the second pass, when
            // nothing reached 0.58.
            if (IsWeakTrackSearchVariant(query, variant))
            {
                continue;
            }

            if (!TrySearchMusicTrackNames(variant, out string[] trackNames, out string searchError))
            {
                if (!string.IsNullOrEmpty(searchError))
                {
                    Debug.LogWarning($"MacMediaControlService: Music search 失敗 ({variant}) → {searchError}");
                }
                continue;
            }
            if (trackNames.Length == 0)
            {
                continue;
            }

            if (!TryPickBestTrackForQuery(query, trackNames, out string candidate, out double candidateScore))
            {
                continue;
            }

            if (candidateScore > bestTrackScore)
            {
                bestTrackScore = candidateScore;
                bestTrack = candidate;
                bestVariant = variant;
            }

            // A candidate at 0.72 or above is good enough to stop searching, which saves further
            // script runs.
            if (candidateScore >= 0.72)
            {
                break;
            }
        }

        // The second pass runs only when the strong variants gave nothing at 0.58 or above, and it
        // searches only the weak variants. It has no early exit and errors are not logged.
        if (bestTrackScore < 0.58)
        {
            foreach (string variant in variants)
            {
                if (!IsWeakTrackSearchVariant(query, variant))
                {
                    continue;
                }
                if (!TrySearchMusicTrackNames(variant, out string[] trackNames, out _))
                {
                    continue;
                }
                if (trackNames.Length == 0 || !TryPickBestTrackForQuery(query, trackNames, out string candidate, out double candidateScore))
                {
                    continue;
                }
                if (candidateScore > bestTrackScore)
                {
                    bestTrackScore = candidateScore;
                    bestTrack = candidate;
                    bestVariant = variant;
                }
            }
        }

        // Both passes feed TryPickBestTrackForQuery, which only succeeds at 0.58 or above, so this
        // check fails only when no variant produced a usable candidate.
        if (string.IsNullOrEmpty(bestTrack) || bestTrackScore < 0.58)
        {
            Debug.Log($"MacMediaControlService: 曲未一致 query='{query}' bestScore={bestTrackScore:0.00}");
            return false;
        }

        // Playing by name can fall back to Music's first search result, which may differ from
        // bestTrack, hence the re-check below.
        if (!TryPlayMusicTrackByName(bestTrack, shuffle, out string playedTrack, out string trackPlayError))
        {
            Debug.LogWarning("MacMediaControlService: Music track 再生失敗 → " + trackPlayError);
            return false;
        }

        // The name Music actually played must again score at least 0.58 against the query,
        // otherwise success is refused. playedScore is still filled on the failing path, so the
        // log shows its value.
        if (!TryPickBestTrackForQuery(query, new[] { playedTrack }, out _, out double playedScore) || playedScore < 0.58)
        {
            Debug.LogWarning($"MacMediaControlService: 再生曲を却下 query='{query}' played='{playedTrack}' score={playedScore:0.00}");
            return false;
        }

        // Example detail: "track=Song A,search=song a,score=0.90,shuffle=off".
        detail = $"track={playedTrack},search={bestVariant},score={bestTrackScore:0.00}";
        if (shuffle.HasValue)
        {
            detail += shuffle.Value ? ",shuffle=on" : ",shuffle=off";
        }
        return true;
    }

    /// <summary>
    /// A variant is weak when its normalized form is shorter than 4 characters, or when the query
    /// is at least 8 characters and the variant is at most half its length. Example: query length
    /// 10 with variant length 5 gives 5 * 2 = 10 &lt;= 10, so it is weak.
    /// </summary>
    private static bool IsWeakTrackSearchVariant(string query, string variant)
    {
        string q = NormalizeForMatch(query);
        string v = NormalizeForMatch(variant);
        if (v.Length < 4)
        {
            return true;
        }

        if (q.Length >= 8 && v.Length * 2 <= q.Length)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scores every non-blank name and keeps the strictly highest. It returns true only when that
    /// best score is at least 0.58, but bestName and bestScore are filled in either way.
    /// </summary>
    private static bool TryPickBestTrackForQuery(string query, string[] trackNames, out string bestName, out double bestScore)
    {
        bestName = null;
        bestScore = 0;
        if (trackNames == null || trackNames.Length == 0)
        {
            return false;
        }

        // The query is tokenized once here and the tokens are reused for every candidate.
        string[] queryTokens = MusicNameFuzzy.SplitTokens(query);
        foreach (string candidate in trackNames)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            double score = ScoreTrackTitle(query, queryTokens, candidate);
            if (score > bestScore)
            {
                bestScore = score;
                bestName = candidate;
            }
        }

        return !string.IsNullOrEmpty(bestName) && bestScore >= 0.58;
    }

    /// <summary>
    /// Starts from MusicNameFuzzy's score. A case-sensitive exact match after normalization returns
    /// 1.0. Containing the normalized query raises the score to at least 0.90. For multi-token
    /// queries a token coverage rule can then cap or raise the score.
    /// </summary>
    private static double ScoreTrackTitle(string query, string[] queryTokens, string trackName)
    {
        double fuzzy = MusicNameFuzzy.Score(query, trackName);

        string normalizedQuery = NormalizeForMatch(query);
        string normalizedName = NormalizeForMatch(trackName);
        if (normalizedQuery.Length > 0 && normalizedName.Length > 0)
        {
            // Equality uses ordinal, case-sensitive comparison, so "love" against "Love" is not
            // 1.0. It is caught by the case-insensitive containment check instead and scores at
            // least 0.90.
            if (normalizedQuery == normalizedName)
            {
                return 1.0;
            }

            if (normalizedName.IndexOf(normalizedQuery, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                fuzzy = Math.Max(fuzzy, 0.90);
            }
        }

        // The token rule applies only when the query splits into at least two tokens, and tokens
        // shorter than 2 characters are not counted. It runs after the containment boost, so it
        // can still cap a containing title to 0.4.
        if (queryTokens != null && queryTokens.Length >= 2)
        {
            int matched = 0;
            int total = 0;
            string normalizedTrack = NormalizeForMatch(trackName);
            string romajiTrack = MusicNameFuzzy.ToRomajiKey(trackName);
            foreach (string token in queryTokens)
            {
                if (token.Length < 2)
                {
                    continue;
                }
                total++;
                string nt = NormalizeForMatch(token);
                string romajiToken = MusicNameFuzzy.ToRomajiKey(token);
                // A token counts as matched if its normalized form appears in the normalized
                // title, if its romaji key of 3 or more characters appears in the title's romaji
                // key, or if its own fuzzy score against the title is at least 0.58.
                bool tokenMatch =
                    (nt.Length > 0 && normalizedTrack.IndexOf(nt, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (romajiToken.Length >= 3 && romajiTrack.IndexOf(romajiToken, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    MusicNameFuzzy.Score(token, trackName) >= 0.58;
                if (tokenMatch)
                {
                    matched++;
                }
            }
            if (total > 0)
            {
                double tokenRatio = (double)matched / total;
                // Worked numbers: with 2 or 3 counted tokens every token must match, because 1/2 =
                // 0.5 and 2/3 ≈ 0.667 are below 0.67. With 4 tokens, 3 matches give 0.75.
                if (tokenRatio < 0.67)
                {
                    return Math.Min(fuzzy, 0.4);
                }
                // Coverage sets a floor of 0.55 plus 0.35 times the ratio. Full coverage gives
                // 0.90, and 0.75 coverage gives 0.8125, which clears both the 0.58 and 0.72
                // thresholds.
                fuzzy = Math.Max(fuzzy, 0.55 + tokenRatio * 0.35);
            }
        }

        return fuzzy;
    }
    /// <summary>
    /// Plays every library track whose artist or album artist contains the trimmed query, through
    /// the temporary playlist. A blank query fails without running a script.
    /// </summary>
    private static bool TryPlayMusicArtistAllLibraryTracks(string artistQuery, bool? shuffle, out string detail)
    {
        detail = null;
        if (string.IsNullOrWhiteSpace(artistQuery))
        {
            return false;
        }

        // The trimmed name is used both in the script and in the detail string, for example
        // "artist_library=Name,tracks=12,shuffle=on".
        string normalized = artistQuery.Trim();
        if (!TryPlayMusicArtistLibraryTracks(normalized, shuffle, out int trackCount, out string error))
        {
            if (!string.IsNullOrEmpty(error))
            {
                Debug.LogWarning($"MacMediaControlService: アーティスト全曲再生失敗 artist='{normalized}' → {error}");
            }
            else
            {
                Debug.Log($"MacMediaControlService: アーティスト曲なし artist='{normalized}'");
            }
            return false;
        }

        detail = $"artist_library={normalized},tracks={trackCount}";
        if (shuffle.HasValue)
        {
            detail += shuffle.Value ? ",shuffle=on" : ",shuffle=off";
        }
        return true;
    }

    private static bool TryPlayMusicArtistLibraryTracks(string artistQuery, bool? shuffle, out int trackCount, out string errorMessage)
    {
        trackCount = 0;
        errorMessage = null;

        if (string.IsNullOrWhiteSpace(artistQuery))
        {
            return false;
        }

        // Both the artist text and the temporary playlist name are escaped before being embedded
        // in string literals.
        string artistLit = EscapeAppleScriptString(artistQuery.Trim());
        string tempNameLit = EscapeAppleScriptString(ArtistLibraryTempPlaylistName);
        string shuffleBlock = BuildMusicShuffleAppleScriptBlock(shuffle);

        // The steps must run in this order: collect matching tracks, return "none" if there are
        // none, delete any existing temporary playlist, create it afresh, copy the tracks in, then
        // play it. Deleting first keeps tracks from earlier requests out of the new list.
        string script =
            "try\n" +
            "  if application \"Music\" is running then\n" +
            "    tell application \"Music\"\n" +
            shuffleBlock +
            $"      set artistQ to \"{artistLit}\"\n" +
            "      set found to (every track of library playlist 1 whose (artist contains artistQ or album artist contains artistQ))\n" +
            "      set trackCount to count of found\n" +
            "      if trackCount is 0 then return \"none\"\n" +
            $"      set plName to \"{tempNameLit}\"\n" +
            "      if (exists user playlist plName) then delete user playlist plName\n" +
            "      set pl to make new user playlist with properties {name:plName}\n" +
            "      duplicate found to pl\n" +
            "      play pl\n" +
            "      delay 0.4\n" +
            "      return \"ok:\" & (trackCount as text)\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out errorMessage))
        {
            return false;
        }

        string output = (stdout ?? string.Empty).Trim();
        // "none" (no matching tracks, Music closed, or a script error) is returned as the error
        // text here.
        if (!output.StartsWith("ok", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = output;
            return false;
        }

        string countPart = output.Length > 3 ? output.Substring(3).TrimStart(':') : string.Empty;
        // A count that cannot be parsed, or a count of zero or less, is reported as 1, so a
        // success always reports at least one track.
        if (!int.TryParse(countPart, out trackCount) || trackCount <= 0)
        {
            trackCount = 1;
        }

        return true;
    }

    /// <summary>
    /// Builds a de-duplicated, ordered list of search strings: the raw query, its normalized form,
    /// its romaji key, spelling variants for "と" and ampersands, a variant with middle dots
    /// replaced by spaces, and each token with its romaji key. TryPlayMusicTrack later re-sorts the
    /// list by length.
    /// </summary>
    private static IEnumerable<string> BuildMediaSearchVariants(string query)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();

        // Blank values are dropped. Values are trimmed before the case-insensitive duplicate
        // check, so " Abc" and "abc" collapse into one entry.
        void Add(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            string trimmed = value.Trim();
            if (seen.Add(trimmed))
            {
                list.Add(trimmed);
            }
        }

        // 曲・アーティスト共通：漢字・ひらがな等はそのまま（ローマ字化しない）
        Add(query);
        // NormalizeForMatch removes spaces and punctuation and turns hiragana into katakana,
        // giving the library search a second spelling.
        Add(NormalizeForMatch(query));
        Add(MusicNameFuzzy.ToRomajiKey(query));

        // と / ＆ / & → AppleScript 検索用の表記ゆれを追加
        if (query.IndexOf('と') >= 0 ||
            query.IndexOf('&') >= 0 ||
            query.IndexOf('＆') >= 0)
        {
            // The full-width ampersand is turned into "&" first, so both ampersand forms share the
            // same rewrites. Example: "AとB" adds "A & B", "A and B" and "A B", while the ampersand
            // rewrites give back "AとB" unchanged and are skipped as duplicates.
            string token = query.Replace("＆", "&");
            Add(token.Replace("&", " and "));
            Add(token.Replace("&", " "));
            Add(token.Replace("と", " & "));
            Add(token.Replace("と", " and "));
            Add(token.Replace("と", " "));
        }

        if (query.IndexOf('・') >= 0)
        {
            Add(query.Replace('・', ' '));
        }

        // 曲名・アーティストのトークン（依頼文を丸渡ししない）
        foreach (string token in MusicNameFuzzy.SplitTokens(query))
        {
            // The tokens let a multi-word request still find a track whose title matches only part
            // of it.
            Add(token);
            Add(MusicNameFuzzy.ToRomajiKey(token));
        }

        return list;
    }

    /// <summary>
    /// Runs Music's library search for one string and returns up to 30 matching track names, one
    /// per line. A successful run with no matches, or with Music closed, yields true with an empty
    /// array.
    /// </summary>
    private static bool TrySearchMusicTrackNames(string searchText, out string[] names, out string errorMessage)
    {
        names = Array.Empty<string>();
        errorMessage = null;
        // Escaping keeps quotes or backslashes in the search text inside the AppleScript literal.
        string searchLit = EscapeAppleScriptString(searchText);
        string script =
            "try\n" +
            "  if application \"Music\" is running then\n" +
            "    tell application \"Music\"\n" +
            $"      set searchText to \"{searchLit}\"\n" +
            "      set matches to search library playlist 1 for searchText\n" +
            "      set output to \"\"\n" +
            "      set n to 0\n" +
            "      repeat with t in matches\n" +
            "        set output to output & (name of t) & linefeed\n" +
            "        set n to n + 1\n" +
            "        if n >= 30 then exit repeat\n" +
            "      end repeat\n" +
            "      return output\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out errorMessage))
        {
            return false;
        }

        var list = new List<string>();
        // Blank lines, including the trailing linefeed after the last name, are dropped, so names
        // never contains empty entries.
        string[] lines = (stdout ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            if (trimmed.Length > 0)
            {
                list.Add(trimmed);
            }
        }

        names = list.ToArray();
        return true;
    }

    /// <summary>
    /// Searches the library for the name. It plays the first result whose name equals it, or
    /// failing that the first result of any name, and reports the name actually played.
    /// </summary>
    private static bool TryPlayMusicTrackByName(string trackName, bool? shuffle, out string playedName, out string errorMessage)
    {
        playedName = null;
        errorMessage = null;

        string trackLit = EscapeAppleScriptString(trackName);
        string shuffleBlock = BuildMusicShuffleAppleScriptBlock(shuffle);
        // The 0.3 s delay after play runs before the name is returned, so the script returns only
        // once playback has been requested and had a moment to begin.
        string script =
            "try\n" +
            "  if application \"Music\" is running then\n" +
            "    tell application \"Music\"\n" +
            shuffleBlock +
            $"      set searchText to \"{trackLit}\"\n" +
            "      set matches to search library playlist 1 for searchText\n" +
            "      repeat with t in matches\n" +
            "        if (name of t) is searchText then\n" +
            "          play t\n" +
            "          delay 0.3\n" +
            "          return \"ok:\" & (name of t)\n" +
            "        end if\n" +
            "      end repeat\n" +
            "      if (count of matches) > 0 then\n" +
            "        set t to item 1 of matches\n" +
            "        play t\n" +
            "        delay 0.3\n" +
            "        return \"ok:\" & (name of t)\n" +
            "      end if\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out errorMessage))
        {
            return false;
        }

        string output = (stdout ?? string.Empty).Trim();
        if (!output.StartsWith("ok", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = output;
            return false;
        }

        // Example: "ok:Song A" yields "Song A", while a bare "ok" falls back to the requested
        // name.
        playedName = output.Length > 3 ? output.Substring(3).TrimStart(':') : trackName;
        return true;
    }

    /// <summary>
    /// A single AppleScript filter requires the track name to contain the query and the artist or
    /// album artist to contain the artist text. The first match is played.
    /// </summary>
    private static bool TryPlayMusicTrackByNameAndArtist(string trackQuery, string artistQuery, bool? shuffle, out string playedName, out string playedArtist, out string errorMessage)
    {
        playedName = null;
        playedArtist = null;
        errorMessage = null;

        string trackLit = EscapeAppleScriptString(trackQuery.Trim());
        string artistLit = EscapeAppleScriptString(artistQuery.Trim());
        string shuffleBlock = BuildMusicShuffleAppleScriptBlock(shuffle);

        // The filter reads the whole library rather than search results, so a combined match does
        // not depend on Music's search ranking.
        string script =
            "try\n" +
            "  if application \"Music\" is running then\n" +
            "    tell application \"Music\"\n" +
            shuffleBlock +
            $"      set trackQ to \"{trackLit}\"\n" +
            $"      set artistQ to \"{artistLit}\"\n" +
            "      set matches to (every track of library playlist 1 whose (name contains trackQ) and (artist contains artistQ or album artist contains artistQ))\n" +
            "      if (count of matches) > 0 then\n" +
            "        set t to item 1 of matches\n" +
            "        play t\n" +
            "        delay 0.3\n" +
            "        return \"ok:\" & (artist of t) & \"|\" & (name of t)\n" +
            "      end if\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out errorMessage))
        {
            return false;
        }

        string output = (stdout ?? string.Empty).Trim();
        if (!output.StartsWith("ok", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = output;
            return false;
        }

        string payload = output.Length > 3 ? output.Substring(3).TrimStart(':') : string.Empty;
        // The payload is "artist|name" and is split at the first bar. Example: "ok:Artist A|Song
        // B" gives artist "Artist A" and name "Song B".
        int sep = payload.IndexOf('|');
        if (sep >= 0)
        {
            playedArtist = payload.Substring(0, sep);
            playedName = payload.Substring(sep + 1);
        }
        else
        {
            // Without a bar, the whole payload is taken as the name and the requested artist text
            // is reported as the artist.
            playedName = payload;
            playedArtist = artistQuery;
        }

        // Success requires a non-empty played name, so an "ok" with an empty payload still counts
        // as failure.
        return !string.IsNullOrEmpty(playedName);
    }

    /// <summary>
    /// Lists the names of all Music playlists, one per line, and drops blanks and excluded names.
    /// It returns false when the script fails or when nothing is left after filtering, and in the
    /// second case errorMessage stays null.
    /// </summary>
    private static bool TryListMusicUserPlaylists(out string[] names, out string errorMessage)
    {
        names = Array.Empty<string>();
        errorMessage = null;

        // Each name read has its own try, so one unreadable playlist is skipped instead of ending
        // the whole listing.
        const string script =
            "try\n" +
            "  if application \"Music\" is running then\n" +
            "    tell application \"Music\"\n" +
            "      set output to \"\"\n" +
            "      repeat with p in playlists\n" +
            "        try\n" +
            "          set output to output & (name of p) & linefeed\n" +
            "        end try\n" +
            "      end repeat\n" +
            "      return output\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out errorMessage))
        {
            return false;
        }

        var list = new List<string>();
        string[] lines = (stdout ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }
            if (IsExcludedPlaylistName(trimmed))
            {
                continue;
            }
            list.Add(trimmed);
        }

        names = list.ToArray();
        // An empty result is reported as failure, so callers can treat "no playlists" and "script
        // failed" alike.
        return names.Length > 0;
    }

    /// <summary>
    /// Artist requests get no hint. Otherwise the playlist hint is built from the query, falling
    /// back to the artist text when query is null.
    /// </summary>
    private static string BuildFailureCandidatesHint(string query, string kind, string artist)
    {
        if (NormalizeMediaKind(kind) == "artist")
        {
            return string.Empty;
        }

        return BuildPlaylistCandidatesHint(query ?? artist);
    }

    /// <summary>
    /// Lists playlists scored against the query, highest first, keeping at most 8 with a positive
    /// score. If none score, the first 8 names in listing order are used. Names are joined with
    /// "|", and an empty string means the listing failed.
    /// </summary>
    private static string BuildPlaylistCandidatesHint(string query)
    {
        if (!TryListMusicUserPlaylists(out string[] names, out _))
        {
            return string.Empty;
        }

        var scored = new List<(string name, int score)>();
        foreach (string n in names)
        {
            // Each candidate is scored against the trimmed query, so surrounding whitespace does
            // not lower the score.
            int s = ScoreNameMatch(n, query.Trim());
            if (s > 0)
            {
                scored.Add((n, s));
            }
        }

        // The sort orders by score only, so names with equal scores have no guaranteed relative
        // order.
        scored.Sort((a, b) => b.score.CompareTo(a.score));
        var parts = new List<string>();
        for (int i = 0; i < scored.Count && parts.Count < 8; i++)
        {
            parts.Add(scored[i].name);
        }

        // 一致する候補がなければ先頭から候補として出す
        if (parts.Count == 0)
        {
            for (int i = 0; i < names.Length && parts.Count < 8; i++)
            {
                parts.Add(names[i]);
            }
        }

        return string.Join("|", parts);
    }

    /// <summary>
    /// Picks the candidate with the highest ScoreNameMatch, skipping empty and excluded names. With
    /// requireContains, candidates below 100 are skipped, so only exact (300), prefix (200+),
    /// substring (100+) or alias (120) matches qualify.
    /// </summary>
    private static bool TryPickBestNameMatch(string query, string[] candidates, bool requireContains, out string bestName, out int bestScore)
    {
        bestName = null;
        // Starting below every possible score means that without requireContains even a
        // zero-scoring candidate becomes the best, so the method succeeds whenever any candidate
        // is eligible.
        bestScore = int.MinValue;
        if (string.IsNullOrWhiteSpace(query) || candidates == null || candidates.Length == 0)
        {
            return false;
        }

        string normalizedQuery = NormalizeForMatch(query);
        foreach (string candidate in candidates)
        {
            if (string.IsNullOrEmpty(candidate))
            {
                continue;
            }
            if (IsExcludedPlaylistName(candidate))
            {
                continue;
            }

            int score = ScoreNameMatch(candidate, normalizedQuery);
            if (requireContains && score < 100)
            {
                continue;
            }

            // Only a strictly higher score replaces the best, so on a tie the earliest candidate
            // in listing order wins.
            if (score > bestScore)
            {
                bestScore = score;
                bestName = candidate;
            }
        }

        return !string.IsNullOrEmpty(bestName);
    }

    /// <summary>
    /// Both strings are normalized and compared case-insensitively. An exact match scores 300. A
    /// prefix match scores 200 plus the query length, capped at 50. A substring match scores 100
    /// plus the same capped length. An alias match scores 120, and anything else scores 0. Example:
    /// "Jazz Night" against "jazz" gives 200 + 4 = 204.
    /// </summary>
    private static int ScoreNameMatch(string name, string query)
    {
        string nn = NormalizeForMatch(name);
        string nq = NormalizeForMatch(query);
        if (string.IsNullOrEmpty(nn) || string.IsNullOrEmpty(nq))
        {
            return 0;
        }

        if (string.Equals(nn, nq, StringComparison.OrdinalIgnoreCase))
        {
            return 300;
        }

        // The length bonus favours longer, more specific queries, but stops growing at 50
        // characters.
        if (nn.StartsWith(nq, StringComparison.OrdinalIgnoreCase))
        {
            return 200 + Math.Min(50, nq.Length);
        }

        if (nn.IndexOf(nq, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return 100 + Math.Min(50, nq.Length);
        }

        // Aliases are checked only after the substring test fails. Example: query "クラシック" against
        // "Classical Best" has no substring match but scores 120 as an alias.
        if (IsAliasMatch(nn, nq))
        {
            return 120;
        }

        return 0;
    }

    /// <summary>
    /// Recognizes two fixed word groups. A query equal to any word in a group matches a name
    /// containing any word of the same group. All other queries return false.
    /// </summary>
    private static bool IsAliasMatch(string normalizedName, string normalizedQuery)
    {
        if (normalizedQuery == "クラシック" || normalizedQuery == "classical" || normalizedQuery == "classic")
        {
            return normalizedName.IndexOf("クラシック", StringComparison.OrdinalIgnoreCase) >= 0
                   || normalizedName.IndexOf("classical", StringComparison.OrdinalIgnoreCase) >= 0
                   || normalizedName.IndexOf("classic", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        if (normalizedQuery == "カラオケ" || normalizedQuery == "karaoke")
        {
            return normalizedName.IndexOf("カラオケ", StringComparison.OrdinalIgnoreCase) >= 0
                   || normalizedName.IndexOf("karaoke", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        return false;
    }

    /// <summary>
    /// Trims, removes middle dots, ASCII and ideographic spaces, hyphens, en dashes and
    /// apostrophes, and maps hiragana to katakana. Case is kept. Example: "Rock 'n' Roll" becomes
    /// "RocknRoll". Null or empty input returns an empty string.
    /// </summary>
    private static string NormalizeForMatch(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(value.Length);
        string trimmed = value.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            if (c == '・' || c == ' ' || c == '　' || c == '-' || c == '–' || c == '\'' || c == '’')
            {
                continue;
            }

            // ひらがな → カタカナ（じゃず / ジャズ を同一視）
            if (c >= 'ぁ' && c <= 'ゖ')
            {
                // Hiragana and katakana blocks are 0x60 apart, so for example U+3041 becomes
                // U+30A1, and the last mapped character U+3096 becomes U+30F6.
                c = (char)(c + 0x60);
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// A score of 100 or more means exact, prefix, substring or alias, the same bar that
    /// TryPickBestNameMatch uses with requireContains.
    /// </summary>
    private static bool NameMatchesQuery(string name, string query)
    {
        return ScoreNameMatch(name, query) >= 100;
    }

    private static bool IsExcludedPlaylistName(string name)
    {
        // Null or empty names count as excluded, so they are never offered or played.
        if (string.IsNullOrEmpty(name))
        {
            return true;
        }

        foreach (string t in ExcludedPlaylistNames)
        {
            if (string.Equals(name, t, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs a plain Music command for unnamed requests only. Play and PlayPause succeed only if
    /// Music reports a playing state afterwards, and the other verbs succeed as soon as the script
    /// returns "ok".
    /// </summary>
    private static bool TryControlMusic(TransportVerb verb, string query, out string detail)
    {
        detail = null;
        // A named request must go through playlist or track matching instead. Running a plain
        // command here could resume whatever was playing before.
        if (!string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        // The 0.3 s delay after the command lets the player state settle before the playing check
        // that follows.
        string cmd = MusicCommandBlock(verb);
        string script =
            "try\n" +
            "  if application \"Music\" is running then\n" +
            "    tell application \"Music\"\n" +
            cmd +
            "      delay 0.3\n" +
            "      return \"ok\"\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        if (!ShellCommandRunner.TryRunAppleScript(script, ScriptTimeoutMs, out string stdout, out string error))
        {
            if (!string.IsNullOrEmpty(error))
            {
                Debug.LogWarning("MacMediaControlService: Music AppleScript 失敗 → " + error);
            }
            return false;
        }

        if (!string.Equals((stdout ?? string.Empty).Trim(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // If the state read after the command does not contain "playing", the attempt counts as
        // failed and TryTransport moves on to the media key.
        if (verb == TransportVerb.Play || verb == TransportVerb.PlayPause)
        {
            if (!IsMusicPlaying(out string state))
            {
                Debug.LogWarning($"MacMediaControlService: Music は操作したが再生中ではない → {state}");
                return false;
            }
            detail = state;
        }
        else
        {
            // Detail reuses Spotify's command wording, for example "next track", falling back to
            // the enum name.
            detail = SpotifyCommand(verb) ?? verb.ToString();
        }

        return true;
    }

    /// <summary>
    /// Builds the AppleScript lines placed inside the Music tell block for each verb.
    /// </summary>
    private static string MusicCommandBlock(TransportVerb verb)
    {
        switch (verb)
        {
            // Play leaves an already playing track alone, resumes a paused one, and starts a
            // random library track otherwise or when reading the state fails.
            case TransportVerb.Play:
                return
                    "      try\n" +
                    "        if player state is paused then\n" +
                    "          play\n" +
                    "        else if player state is playing then\n" +
                    "          -- already playing\n" +
                    "        else\n" +
                    "          play (some track of library playlist 1)\n" +
                    "        end if\n" +
                    "      on error\n" +
                    "        try\n" +
                    "          play (some track of library playlist 1)\n" +
                    "        end try\n" +
                    "      end try\n";
            // PlayPause starts a random library track when stopped, because toggling a stopped
            // player would not start anything, and otherwise toggles.
            case TransportVerb.PlayPause:
                return
                    "      try\n" +
                    "        if player state is stopped then\n" +
                    "          play (some track of library playlist 1)\n" +
                    "        else\n" +
                    "          playpause\n" +
                    "        end if\n" +
                    "      on error\n" +
                    "        playpause\n" +
                    "      end try\n";
            case TransportVerb.Pause:
                return "      pause\n";
            case TransportVerb.Next:
                return "      next track\n";
            case TransportVerb.Previous:
                return "      previous track\n";
            default:
                return "      playpause\n";
        }
    }

    /// <summary>
    /// Returns true when the player state text contains "playing". state carries the raw text,
    /// "none" when Music is closed, or "unknown" when the script run fails, so callers can log it.
    /// </summary>
    private static bool IsMusicPlaying(out string state)
    {
        state = "unknown";
        const string script =
            "try\n" +
            "  if application \"Music\" is running then\n" +
            "    tell application \"Music\"\n" +
            "      set s to player state as string\n" +
            "      return s\n" +
            "    end tell\n" +
            "  end if\n" +
            "end try\n" +
            "return \"none\"\n";

        // The 2500 ms limit is shorter than ScriptTimeoutMs, because this read needs no Automation
        // prompt beyond the ones earlier scripts already raised.
        if (!ShellCommandRunner.TryRunAppleScript(script, 2500, out string stdout, out _))
        {
            return false;
        }

        state = (stdout ?? string.Empty).Trim();
        // The check is a case-insensitive substring match on the state text.
        return state.IndexOf("playing", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Puts a backslash before each backslash and double quote so the value can sit inside an
    /// AppleScript string literal. Example: Say "Hi" becomes Say \"Hi\". Null or empty input gives
    /// an empty string.
    /// </summary>
    private static string EscapeAppleScriptString(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(value.Length);
        foreach (char ch in value)
        {
            if (ch == '\\' || ch == '"')
            {
                sb.Append('\\');
            }
            sb.Append(ch);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reads the current level, adds delta and clamps the result to 0..100 before setting it. The
    /// mute state is reported but not changed.
    /// </summary>
    private static bool TryAdjustVolume(int delta, out string message)
    {
        var volumeService = SystemVolumeServiceFactory.Create();
        if (!volumeService.TryGetVolume(out int before, out bool muted, out string getError))
        {
            message = getError ?? "volume get failed";
            return false;
        }

        // Example: a level of 97 plus 6 gives 103, clamped to 100, so the message reads "volume 97
        // -> 100".
        int target = Mathf.Clamp(before + delta, 0, 100);
        if (!volumeService.TrySetVolume(target, out string setError))
        {
            message = setError ?? "volume set failed";
            return false;
        }

        // The message keeps both the old and new level, and adds " (muted)" when output was muted
        // at read time.
        message = $"volume {before} -> {target}" + (muted ? " (muted)" : string.Empty);
        return true;
    }

    /// <summary>
    /// Sets the volume to an absolute level. A missing value fails with a message, and an
    /// out-of-range value is clamped rather than rejected, so 150 becomes 100 and -5 becomes 0.
    /// </summary>
    private static bool TrySetVolumeAbsolute(int? volumePercent, out string message)
    {
        if (!volumePercent.HasValue)
        {
            message = "volume (0-100) is required";
            return false;
        }

        // The current level is read only so the message can show the previous value. A failed read
        // still aborts before any change is made.
        int target = Mathf.Clamp(volumePercent.Value, 0, 100);
        var volumeService = SystemVolumeServiceFactory.Create();
        if (!volumeService.TryGetVolume(out int before, out bool muted, out string getError))
        {
            message = getError ?? "volume get failed";
            return false;
        }

        if (!volumeService.TrySetVolume(target, out string setError))
        {
            message = setError ?? "volume set failed";
            return false;
        }

        message = $"volume {before} -> {target}" + (muted ? " (muted)" : string.Empty);
        return true;
    }

    /// <summary>
    /// The message is "volume N", with " (muted)" appended when output is muted.
    /// </summary>
    private static bool TryGetVolumeLevel(out string message)
    {
        var volumeService = SystemVolumeServiceFactory.Create();
        if (!volumeService.TryGetVolume(out int level, out bool muted, out string getError))
        {
            message = getError ?? "volume get failed";
            return false;
        }

        message = muted ? $"volume {level} (muted)" : $"volume {level}";
        return true;
    }

    /// <summary>
    /// Reads the current mute state and writes its opposite, so this toggle depends on the read
    /// succeeding first.
    /// </summary>
    private static bool TryToggleMute(out string message)
    {
        var volumeService = SystemVolumeServiceFactory.Create();
        if (!volumeService.TryGetVolume(out _, out bool muted, out string getError))
        {
            message = getError ?? "volume get failed";
            return false;
        }

        if (!volumeService.TrySetMuted(!muted, out string setError))
        {
            message = setError ?? "mute set failed";
            return false;
        }

        // The message describes the new state. If output was unmuted before, it now reads "muted".
        message = !muted ? "muted" : "unmuted";
        return true;
    }
}
