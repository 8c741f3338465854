// Stands in for the AivisSpeech Engine HTTP API (default http://127.0.0.1:10101): /version, /speakers (data file),
// /speaker_info (blank PNG portrait and style icons), /audio_query, /synthesis (WAV spoken by espeak-ng at the
// query's speed and volume, with a pitch per style).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VrmAiFriend.StandIns
{
    static class AivisStandIn
    {
        const string Name = "AivisSpeech";
        static readonly Lazy<JsonArray> Speakers = new(() => StandIn.ReadData("aivis_speakers.json").AsArray());

        public static void Map(WebApplication app)
        {
            app.MapGet("/version", () => StandIn.JsonResult("1.1.0-standin"));
            app.MapGet("/speakers", () => StandIn.JsonResult(Speakers.Value));
            app.MapGet("/speaker_info", (string speaker_uuid) =>
            {
                var speaker = Speakers.Value.FirstOrDefault(s => (string)s["speaker_uuid"] == speaker_uuid);
                if (speaker == null) return Detail(404, "speaker " + speaker_uuid + " is not found");
                string png = Convert.ToBase64String(StandIn.BlankPng);
                // Every portrait and style icon here is the same blank PNG, unlike the engine,
                // which serves each speaker's own images.
                var styles = speaker["styles"].AsArray().Select(s => (JsonNode)new JsonObject { ["id"] = (int)s["id"], ["icon"] = png, ["voice_samples"] = new JsonArray() });
                return StandIn.JsonResult(new JsonObject { ["policy"] = $"{speaker["name"]}: espeak-ng による代役の声", ["portrait"] = png, ["style_infos"] = new JsonArray(styles.ToArray()) });
            });
            // The engine analyses the text into accent phrases and a kana reading. This stub
            // instead returns empty accent_phrases and copies the raw text into kana.
            app.MapPost("/audio_query", (string text, int speaker) => Style(speaker) < 0 ? Detail(404, "style " + speaker + " is not found") : StandIn.JsonResult(new JsonObject
            {
                ["accent_phrases"] = new JsonArray(), ["speedScale"] = 1.0, ["intonationScale"] = 1.0, ["pitchScale"] = 0.0, ["volumeScale"] = 1.0,
                ["prePhonemeLength"] = 0.1, ["postPhonemeLength"] = 0.1, ["outputSamplingRate"] = 22050, ["outputStereo"] = false, ["kana"] = text,
            }));
            app.MapPost("/synthesis", SynthesizeAsync);
        }

        static IResult Detail(int status, string detail) => StandIn.JsonResult(new JsonObject { ["detail"] = detail }, status);

        /// <summary>The style's place among all styles (-1 when unknown); it picks the pitch.</summary>
        static int Style(int id) => Speakers.Value.SelectMany(s => s["styles"].AsArray()).Select((s, i) => (int)s["id"] == id ? i : -1).FirstOrDefault(i => i >= 0, -1);

        static async Task<IResult> SynthesizeAsync(HttpContext context, int speaker)
        {
            int style = Style(speaker);
            if (style < 0) return Detail(404, "style " + speaker + " is not found");
            JsonNode query;
            try { query = await JsonNode.ParseAsync(context.Request.Body); }
            catch (JsonException e) { return Detail(422, "query is not JSON: " + e.Message); }
            string text = (string)query?["kana"] ?? "";
            double speed = (double?)query?["speedScale"] ?? 1, volume = (double?)query?["volumeScale"] ?? 1;
            var start = new ProcessStartInfo("espeak-ng") { RedirectStandardOutput = true, RedirectStandardError = true };
            // Speech comes from espeak-ng reading the kana text, and accent_phrases, pitchScale,
            // intonationScale and the phoneme lengths in the query are ignored. The engine instead
            // synthesizes from the accent phrases.
            foreach (var arg in new object[] { "-v", "ja", "-s", (int)Math.Clamp(175 * speed, 80, 450), "-p", 25 + style * 17 % 60, "-a", (int)Math.Clamp(100 * volume, 0, 200), "--stdout", text })
                start.ArgumentList.Add(Convert.ToString(arg, CultureInfo.InvariantCulture));
            byte[] wav;
            try
            {
                using var process = Process.Start(start);
                using var output = new MemoryStream();
                var errors = process.StandardError.ReadToEndAsync();
                await process.StandardOutput.BaseStream.CopyToAsync(output);
                await process.WaitForExitAsync();
                wav = output.ToArray();
                if (process.ExitCode != 0 || wav.Length < 44) throw new InvalidOperationException("espeak-ng failed: " + await errors);
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
            {
                StandIn.Log(Name, "synthesis failed: " + e.Message);
                return Detail(500, e.Message);
            }
            // espeak-ng writes to a pipe, so its RIFF and data sizes are placeholders: set the real ones.
            BitConverter.TryWriteBytes(wav.AsSpan(4), wav.Length - 8);
            for (int pos = 12; pos + 8 <= wav.Length; pos += 8 + BitConverter.ToInt32(wav, pos + 4))
                if (wav.AsSpan(pos, 4).SequenceEqual("data"u8))
                {
                    BitConverter.TryWriteBytes(wav.AsSpan(pos + 4), wav.Length - pos - 8);
                    break;
                }
            StandIn.Log(Name, FormattableString.Invariant($"synthesis style={speaker} speed={speed:0.##} volume={volume:0.##} \"{text}\" → {(wav.Length - 44) / 2.0 / BitConverter.ToInt32(wav, 24):0.00} s"));
            return Results.File(wav, "audio/wav");
        }
    }
}
