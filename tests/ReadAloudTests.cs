/*
 * Tests the read-aloud messages a page posts. Each test sends JSON through r.Page, then reads the
 * answer for its rid with r.Reply, or waits with r.Ran for the script run back in a given view.
 * The tests cover system voices, espeak-ng speech and stopping, piper synthesis, piper model
 * listing and voice-pack unzipping; Model() supplies a fresh model folder for the last three.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace YueReader.Tests
{
    public class ReadAloudTests
    {
        /// <summary>
        /// Resolved four directories above the test output, under stubs/piper; the synth test sends
        /// this path as the exe field.
        /// </summary>
        static readonly string Piper = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "piper", "piper"));

        /// <summary>
        /// Each call writes a model file and its .onnx.json sidecar into a new temp folder. The
        /// sidecar's language code zh_CN is what the model listing must report as lang.
        /// </summary>
        static string Model()
        {
            string dir = Reader.Temp();
            File.WriteAllText(Path.Combine(dir, "zh_CN-test.onnx"), "model");
            File.WriteAllText(Path.Combine(dir, "zh_CN-test.onnx.json"), "{\"audio\": {\"sample_rate\": 22050}, \"language\": {\"code\": \"zh_CN\", \"family\": \"zh\"}}");
            return dir;
        }

        [Fact]
        public void SystemVoicesComeChineseFirst()
        {
            using (var r = new Reader())
            {
                r.Page("{\"type\":\"tts.voices\",\"rid\":\"v\"}");
                var langs = r.Reply("v")["items"].Select(i => (string)i["lang"]).ToList();
                Assert.True(langs.Count > 1);
                Assert.StartsWith("zh", langs[0]);
                // Chinese voices must form one block at the front. [zh-CN, zh-TW, en] passes;
                // [zh-CN, en, zh-TW] leaves zh-TW after the skipped block and fails.
                Assert.DoesNotContain(langs.SkipWhile(l => l.StartsWith("zh")), l => l.StartsWith("zh"));
            }
        }

        [Fact]
        public void SpeechEndsWithDoneInTheViewThatAsked()
        {
            using (var r = new Reader())
            {
                r.Page("{\"type\":\"miniWindow\",\"on\":true,\"book\":\"b1\"}");
                var mini = Reader.Window("小窗");
                // Speech is requested from the mini window's page, so its done callback must run
                // there and never in the main view. Blank text still gets a done.
                r.Page("{\"type\":\"tts.speak\",\"text\":\"你好，月独。\",\"rate\":1,\"pitch\":1,\"volume\":1,\"id\":\"spoken\"}", mini);
                r.Ran("onTtsDone(\"spoken\")", mini);
                r.Page("{\"type\":\"tts.speak\",\"text\":\"  \",\"id\":\"blank\"}", mini);
                r.Ran("onTtsDone(\"blank\")", mini);
                Assert.DoesNotContain(r.View.CoreWebView2.ScriptsExecuted, s => s.Contains("onTtsDone"));
            }
        }

        [Fact]
        public void SpeakUsesTheVoiceSentAndStopGivesDone()
        {
            // An espeak-ng first on PATH that notes how it was called and speaks for a while.
            string bin = Reader.Temp(), log = Path.Combine(bin, "log");
            // For --voices the script hands over to /usr/bin/espeak-ng. For speech it appends its
            // arguments and then its stdin to the log and sleeps 20 s, so the first paragraph is
            // still speaking when stop arrives.
            File.WriteAllText(Path.Combine(bin, "espeak-ng"), "#!/bin/sh\n[ \"$1\" = --voices ] && exec /usr/bin/espeak-ng --voices\necho \"$@\" >> " + log + "\ncat >> " + log + "\nexec sleep 20\n");
            System.Diagnostics.Process.Start("chmod", "+x " + bin + "/espeak-ng").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH is process-wide, so the finally block restores it even if an assertion fails.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                using (var r = new Reader())
                {
                    r.Page("{\"type\":\"tts.speak\",\"text\":\"第一段\",\"voice\":\"sit/cmn\",\"rate\":1,\"pitch\":1,\"volume\":1,\"id\":\"long\"}");
                    Ui.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("第一段"));
                    string called = File.ReadAllText(log);
                    Assert.Contains("-v sit/cmn", called);
                    // The text reaches espeak-ng on stdin, wrapped in a voice element that names a
                    // voice, as well as through -v.
                    Assert.Contains("<voice name=\"Chinese_(Mandarin,_latin_as_English)\">", called);
                    // Stop and the next paragraph at once: only the stopped one is done.
                    Ui.Post(() => { r.View.CoreWebView2.PostFromPage("{\"type\":\"tts.stop\"}"); r.View.CoreWebView2.PostFromPage("{\"type\":\"tts.speak\",\"text\":\"第二段\",\"id\":\"next\"}"); });
                    r.Ran("onTtsDone(\"long\")");
                    Ui.Until(() => File.ReadAllText(log).Contains("第二段"));
                    Assert.Single(r.View.CoreWebView2.ScriptsExecuted, s => s.Contains("onTtsDone(\"long\")"));
                    // The second paragraph is still inside its 20 s sleep, so a done for it here
                    // would mean it was cut short as well.
                    Assert.DoesNotContain(r.View.CoreWebView2.ScriptsExecuted, s => s.Contains("onTtsDone(\"next\")"));
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void PiperSynthesisRepliesWithTheWavOrTheError()
        {
            using (var r = new Reader())
            {
                string model = Path.Combine(Model(), "zh_CN-test.onnx");
                r.Page("{\"type\":\"tts.synth\",\"rid\":\"wav\",\"text\":\"你好\",\"model\":" + Json(model) + ",\"exe\":" + Json(Piper) + ",\"scale\":\"1.2\",\"args\":\"--noise_scale 0.6\"}");
                var ok = r.Reply("wav");
                Assert.True((bool)ok["ok"]);
                // A WAV file starts with the ASCII bytes RIFF, so the base64 is decoded and its
                // first four bytes are checked.
                Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)ok["base64"]), 0, 4));

                r.Page("{\"type\":\"tts.synth\",\"rid\":\"none\",\"text\":\"你好\",\"model\":\"/no/such.onnx\",\"exe\":" + Json(Piper) + "}");
                var failed = r.Reply("none");
                Assert.False((bool)failed["ok"]);
                Assert.Contains("/no/such.onnx", (string)failed["error"]);
            }
        }

        [Fact]
        public void PiperModelsTakeTheLanguageCodeOfTheirJson()
        {
            using (var r = new Reader())
            {
                string dir = Model();
                r.Page("{\"type\":\"piperModels\",\"rid\":\"m\",\"dir\":" + Json(dir) + "}");
                var model = Assert.Single(r.Reply("m")["items"]);
                // The id is the model file name without its .onnx extension.
                Assert.Equal("zh_CN-test", (string)model["id"]);
                Assert.Equal("zh_CN", (string)model["lang"]);
                Assert.Equal(Path.Combine(dir, "zh_CN-test.onnx"), (string)model["path"]);
            }
        }

        [Fact]
        public void VoicePackIsUnpackedOrRefused()
        {
            using (var r = new Reader())
            {
                string dir = Model(), zip = Path.Combine(Reader.Temp(), "pack.zip");
                ZipFile.CreateFromDirectory(dir, zip);
                r.Page("{\"type\":\"extractZip\",\"rid\":\"z\",\"zip\":" + Json(zip) + "}");
                var unpacked = r.Reply("z");
                Assert.True((bool)unpacked["ok"]);
                // The reply's path is the folder the pack went into, with the zipped files at its
                // top level.
                Assert.True(File.Exists(Path.Combine((string)unpacked["path"], "zh_CN-test.onnx.json")));

                r.Page("{\"type\":\"extractZip\",\"rid\":\"no\",\"zip\":\"/no/such.zip\"}");
                Assert.False((bool)r.Reply("no")["ok"]);
            }
        }

        /// <summary>
        /// Produces a quoted, escaped JSON string literal, so a path can be spliced into the
        /// hand-built messages.
        /// </summary>
        static string Json(string s) => Newtonsoft.Json.JsonConvert.ToString(s);
    }
}
