/*
 * Speaks text with installed Windows voices or turns it into WAV bytes with a local Piper
 * executable. The system path uses one lazily created SpeechSynthesizer. Speak stores the caller's
 * id and the returned prompt. Then either the completion handler or Stop hands that id to OnDone
 * and clears it, so each id is reported at most once. System-voice failures go to OnError instead
 * of throwing, while PiperSynth throws. PiperSynth runs one process per call, feeds the text on
 * standard input and reads back a temporary WAV file. Voices and PiperModels describe voices as
 * string dictionaries keyed id, name and lang, and PiperModels adds path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Speech.Synthesis;

namespace YueReader
{
    /// <summary>
    /// 文本转语音(TTS)的原生宿主:
    ///  - 系统：使用 Windows System.Speech SpeechSynthesizer，朗读结束通过 OnDone 回调
    ///  - Piper：调用本地 piper.exe 合成 WAV 音频
    /// </summary>
    internal sealed class TtsHost
    {
        /// <summary>
        /// Null until Synth is first read; Pause, Resume and Stop do nothing while it is still
        /// null.
        /// </summary>
        private SpeechSynthesizer? _synth;
        /// <summary>
        /// Id of the speech in progress, or empty when there is nothing left to report.
        /// </summary>
        private string _currentId = "";
        /// <summary>
        /// Prompt from the latest SpeakSsmlAsync or SpeakAsync, which the completion handler
        /// matches against.
        /// </summary>
        private Prompt? _currentPrompt;

        public System.Action<string>? OnDone { get; set; }
        public System.Action<string>? OnError { get; set; }

        private SpeechSynthesizer Synth
        {
            get
            {
                if (_synth == null)
                {
                    _synth = new SpeechSynthesizer();
                    // Attached once, when the synthesizer is created, so the handler never runs
                    // twice for one prompt.
                    _synth.SpeakCompleted += (s, e) =>
                    {
                        // Only the latest prompt's completion reports: a cancelled or earlier one
                        // that ends late must not take the id of the speech that followed it.
                        if (e.Prompt != _currentPrompt) return;
                        // Taking the id and clearing it together means a later Stop finds it empty
                        // and does not report it again.
                        var id = _currentId; _currentId = "";
                        if (!string.IsNullOrEmpty(id)) OnDone?.Invoke(id);
                    };
                }
                return _synth;
            }
        }

        /// <summary>枚举系统语音（id / name / lang），中文在前。</summary>
        public List<Dictionary<string, string>> Voices()
        {
            var list = new List<Dictionary<string, string>>();
            try
            {
                foreach (var v in Synth.GetInstalledVoices())
                {
                    // Disabled voices are skipped, and a voice without an Id uses its Name as the
                    // id.
                    if (v == null || !v.Enabled) continue;
                    var info = v.VoiceInfo;
                    list.Add(new Dictionary<string, string>
                    {
                        ["id"] = info.Id ?? info.Name ?? "",
                        ["name"] = info.Name + " · " + (info.Culture?.Name ?? ""),
                        ["lang"] = info.Culture?.Name ?? "",
                    });
                }
                // 中文在前
                list = list.OrderByDescending(d => d["lang"].StartsWith("zh")).ThenBy(d => d["name"]).ToList();
            }
            catch (System.Exception ex) { OnError?.Invoke("枚举系统语音失败：" + ex.Message); }
            // If enumeration fails partway, OnError is raised and the entries gathered so far come
            // back unsorted.
            return list;
        }

        /// <summary>开始朗读一段文本（音高通过 SSML 控制）。</summary>
        public void Speak(string text, string voiceId, double rate, double pitch, double volume, string id)
        {
            // Blank text completes at once through OnDone, without creating or touching the
            // synthesizer.
            if (string.IsNullOrWhiteSpace(text)) { OnDone?.Invoke(id); return; }
            try
            {
                // Volume is clamped to 0..1 and scaled, so 0.8 becomes 80.
                var s = Synth;
                // 音量 0~100
                s.Volume = (int)System.Math.Round(System.Math.Max(0, System.Math.Min(1, volume)) * 100.0);
                // rate: System.Speech Rate 为 -10..10，这里把 1.0 视作 0；0.5~1.5 -> -5..5
                int r = (int)System.Math.Round((System.Math.Max(0.25, System.Math.Min(4.0, rate)) - 1.0) * 10.0);
                // Rate 1.3 gives (1.3-1.0)*10 = 3. Rate 4.0 gives 30, which is clamped to 10 here.
                // Rate 0.25 gives -7.5, which rounds to -8.
                s.Rate = System.Math.Max(-10, System.Math.Min(10, r));

                // The page sends the voice's Id; SelectVoice and SSML's <voice name> take its Name.
                if (!string.IsNullOrEmpty(voiceId)) voiceId = s.GetInstalledVoices().FirstOrDefault(v => v.VoiceInfo.Id == voiceId)?.VoiceInfo.Name ?? voiceId;
                // 尝试选声音
                try
                {
                    // SelectVoice throws for a name with no match; that is swallowed and the
                    // current voice stays. With no voice requested, a Chinese voice is picked.
                    if (!string.IsNullOrEmpty(voiceId)) s.SelectVoice(voiceId);
                    else SelectBestChineseVoice(s);
                }
                catch { /* ignore */ }

                // Set before speaking starts so the completion handler can find the id.
                _currentId = id ?? "";
                // 用 SSML 做音高控制；失败时退回纯文本
                var ssml = BuildSsml(text, voiceId, pitch);
                try
                {
                    _currentPrompt = s.SpeakSsmlAsync(ssml);
                }
                catch
                {
                    _currentId = id ?? "";
                    // The plain-text fallback carries no pitch setting.
                    _currentPrompt = s.SpeakAsync(text);
                }
            }
            catch (System.Exception ex)
            {
                // Even after a failure the id is still completed through OnDone.
                OnError?.Invoke("朗读失败：" + ex.Message);
                OnDone?.Invoke(id);
            }
        }

        /// <summary>把普通文本包成 SSML（轻度韵律控制）。</summary>
        private string BuildSsml(string text, string voiceId, double pitch)
        {
            var sb = new System.Text.StringBuilder();
            // The document language is fixed to zh-CN whatever voice is used.
            sb.Append("<?xml version=\"1.0\"?><speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"zh-CN\">");
            if (!string.IsNullOrEmpty(voiceId)) sb.Append("<voice name=\"").Append(System.Security.SecurityElement.Escape(voiceId)).Append("\">");
            // 音高：pitch 0.6~1.6 -> x-low..x-high （SSML 标准值）
            string p = pitch <= 0.7 ? "x-low" : pitch <= 0.9 ? "low" : pitch <= 1.1 ? "medium" : pitch <= 1.4 ? "high" : "x-high";
            // Pitch 0.8 maps to low, 1.0 to medium and 1.2 to high. Pitch 0.7 or less gives x-low
            // and above 1.4 gives x-high.
            sb.Append("<prosody pitch=\"").Append(p).Append("\">");
            // Escape turns &, <, >, quotes and apostrophes into entities so the text cannot alter
            // the markup.
            sb.Append(System.Security.SecurityElement.Escape(text));
            sb.Append("</prosody>");
            if (!string.IsNullOrEmpty(voiceId)) sb.Append("</voice>");
            sb.Append("</speak>");
            return sb.ToString();
        }

        /// <summary>选第一个已启用的中文语音，没有则保持默认。</summary>
        private void SelectBestChineseVoice(SpeechSynthesizer s)
        {
            try
            {
                var voices = s.GetInstalledVoices();
                // Takes the first enabled voice whose culture starts with zh, in the order
                // installed voices are returned.
                var pick = voices.FirstOrDefault(v => v.Enabled && v.VoiceInfo?.Culture != null && v.VoiceInfo.Culture.Name.StartsWith("zh"));
                if (pick != null) s.SelectVoice(pick.VoiceInfo.Name);
            }
            catch { }
        }

        /// <summary>
        /// Both calls are no-ops before the synthesizer exists, and any exception is swallowed.
        /// </summary>
        public void Pause() { try { _synth?.Pause(); } catch { } }
        public void Resume() { try { _synth?.Resume(); } catch { } }
        public void Stop()
        {
            try
            {
                // The cancelled prompt still raises SpeakCompleted and passes the prompt check,
                // but by then the id has been cleared here, so nothing is reported twice.
                _synth?.SpeakAsyncCancelAll();
                _synth?.Resume(); // 解除可能的暂停状态，保证后续 Speak 能立即开始
                var id = _currentId; _currentId = "";
                if (!string.IsNullOrEmpty(id)) OnDone?.Invoke(id);
            }
            catch { }
        }

        // ---------- Piper 神经语音（本地 WAV） ----------

        /// <summary>
        /// 用本地 piper.exe 把文本合成为 WAV 字节。
        /// - exePath：用户指定的 piper.exe 路径；为空时尝试 PATH 上查找
        /// - modelPath：piper 语音模型 .onnx（可绝对路径）
        /// - lengthScale：语速（越大越慢），传 "" 则不设
        /// - extraArgs：额外参数字符串
        /// </summary>
        public async System.Threading.Tasks.Task<byte[]> PiperSynth(string text, string modelPath, string exePath, string lengthScale, string extraArgs)
        {
            // The executable must resolve and the model file must exist before any process starts.
            var exe = ResolvePiperExe(exePath);
            if (exe == null) throw new System.Exception("未找到 piper 可执行文件，请在设置中指定 piper.exe 路径");
            if (string.IsNullOrEmpty(modelPath) || !System.IO.File.Exists(modelPath))
                throw new System.Exception("Piper 模型文件不存在：" + modelPath);

            // A fresh GUID per call keeps concurrent syntheses from writing the same file.
            var outFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "yue_piper_" + System.Guid.NewGuid().ToString("N") + ".wav");
            var psi = new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            var args = new List<string>();
            psi.WorkingDirectory = System.IO.Path.GetDirectoryName(exe) ?? "";
            args.Add("--model");
            args.Add(modelPath);
            args.Add("--output_file");
            args.Add(outFile);
            // Parsed with the invariant culture. Unparsable values or values of 0.05 or less are
            // omitted, and "1.23456" is passed as 1.235.
            if (double.TryParse(lengthScale, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ls) && ls > 0.05)
            {
                args.Add("--length_scale");
                args.Add(ls.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrWhiteSpace(extraArgs))
            {
                // Extra arguments are appended after the built-in ones.
                foreach (var a in SplitArgs(extraArgs)) args.Add(a);
            }
            // Every argument is wrapped in quotes and inner quotes are backslash-escaped, so paths
            // with spaces stay single arguments.
            psi.Arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));

            // The process is disposed once the exit code has been checked.
            using (var p = System.Diagnostics.Process.Start(psi)!)
            {
                // 异步写入文本，完成后立即关闭 StandardInput
                var writeTask = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // Text is written on its own task while stderr is read below, and input is
                        // closed afterwards so the process sees end of input.
                        // 关键：必须 UTF-8 无 BOM，中文才能被正确识别
                        var utf8 = new System.Text.UTF8Encoding(false).GetBytes(text ?? "");
                        // Raw bytes go to the base stream, bypassing whatever encoding
                        // StandardInput was created with.
                        p.StandardInput.BaseStream.Write(utf8, 0, utf8.Length);
                    }
                    catch { }
                    try
                    {
                        // Closing input is what signals end of text to the process.
                        p.StandardInput.Close();
                    }
                    catch { }
                });
                var err = await p.StandardError.ReadToEndAsync().ConfigureAwait(false);
                // WaitForExit blocks, so it runs on a pool thread.
                await System.Threading.Tasks.Task.Run(() => p.WaitForExit()).ConfigureAwait(false);
                await writeTask.ConfigureAwait(false);
                // A nonzero exit code is tolerated as long as the output file exists.
                if (p.ExitCode != 0 && !System.IO.File.Exists(outFile))
                    throw new System.Exception("Piper 合成失败(" + p.ExitCode + ")：" + (err ?? "").Trim());
            }

            if (!System.IO.File.Exists(outFile)) throw new System.Exception("Piper 未产生音频文件");
            var bytes = System.IO.File.ReadAllBytes(outFile);
            // The temp file is removed after reading, and a failed delete is ignored.
            try { System.IO.File.Delete(outFile); } catch { }
            return bytes;
        }

        /// <summary>解析 piper 可执行文件：优先用户配置路径，否则在 PATH 中找 piper.exe/piper。</summary>
        public static string? ResolvePiperExe(string? configured)
        {
            // The configured path is used only if that file exists. Otherwise PATH is searched for
            // piper.exe, then piper.
            if (!string.IsNullOrWhiteSpace(configured))
            {
                try
                {
                    if (System.IO.File.Exists(configured)) return configured;
                }
                catch { }
            }
            foreach (var name in new[] { "piper.exe", "piper" })
            {
                try
                {
                    var found = FindOnPath(name);
                    if (found != null) return found;
                }
                catch { }
            }
            return null;
        }

        private static string? FindOnPath(string name)
        {
            var dirs = (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator);
            foreach (var d in dirs)
            {
                if (string.IsNullOrWhiteSpace(d)) continue;
                try
                {
                    // PATH entries are trimmed of spaces and surrounding quotes before the name is
                    // joined on.
                    var full = System.IO.Path.Combine(d.Trim().Trim('"'), name);
                    if (System.IO.File.Exists(full)) return full;
                }
                catch { }
            }
            return null;
        }

        private static IEnumerable<string> SplitArgs(string s)
        {
            // 简单按空白切分，支持双引号段
            var list = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool inQuote = false;
            foreach (var ch in s)
            {
                // Quotes toggle grouping and are dropped, so a "b c" d yields a, b c and d, and an
                // empty "" adds nothing.
                if (ch == '"') { inQuote = !inQuote; continue; }
                if (char.IsWhiteSpace(ch) && !inQuote) { if (sb.Length > 0) { list.Add(sb.ToString()); sb.Clear(); } continue; }
                sb.Append(ch);
            }
            if (sb.Length > 0) list.Add(sb.ToString());
            return list;
        }

        /// <summary>递归扫描目录下的 .onnx 模型，返回 id/name/path/lang。</summary>
        public static List<Dictionary<string, string>> PiperModels(string? dir)
        {
            var list = new List<Dictionary<string, string>>();
            // A blank or missing directory yields an empty list.
            if (string.IsNullOrWhiteSpace(dir)) return list;
            try
            {
                if (!System.IO.Directory.Exists(dir)) return list;
                foreach (var f in System.IO.Directory.GetFiles(dir, "*.onnx", System.IO.SearchOption.AllDirectories))
                {
                    // The id is the file name without .onnx, so models with the same name in
                    // different subfolders share an id.
                    var id = System.IO.Path.GetFileNameWithoutExtension(f);
                    string lang = "";
                    // 尝试读同名 .onnx.json 配置中的语言
                    var jsonInfo = f + ".json";
                    try
                    {
                        if (System.IO.File.Exists(jsonInfo))
                        {
                            var txt = System.IO.File.ReadAllText(jsonInfo);
                            // Matches a language object with a code field, so "language": {"code":
                            // "zh_CN"} gives zh_CN. The fallback below accepts a plain string such
                            // as "language": "en".
                            var m = System.Text.RegularExpressions.Regex.Match(txt, "\"language\"\\s*:\\s*\\{[^}]*?\"code\"\\s*:\\s*\"([a-zA-Z\\-_]+)\"");
                            if (m.Success) lang = m.Groups[1].Value;
                            else
                            {
                                var m2 = System.Text.RegularExpressions.Regex.Match(txt, "\"language\"\\s*:\\s*\"([a-zA-Z\\-_]+)\"");
                                if (m2.Success) lang = m2.Groups[1].Value;
                            }
                        }
                    }
                    catch { }
                    list.Add(new Dictionary<string, string>
                    {
                        ["id"] = id,
                        ["name"] = id + (string.IsNullOrEmpty(lang) ? "" : " · " + lang),
                        ["path"] = f,
                        ["lang"] = lang,
                    });
                }
                // Sorted by name with ordinal, case-insensitive comparison; if scanning throws,
                // the partial list is returned unsorted.
                list.Sort((a, b) => string.Compare(a["name"], b["name"], System.StringComparison.OrdinalIgnoreCase));
            }
            catch { }
            return list;
        }
    }
}
