// Stand-in for System.Speech.Synthesis (Windows only), built in its place elsewhere (see README).
// It holds only the members that TtsHost calls and hands the speech on to espeak-ng: the voices are
// espeak-ng's, and each prompt is one espeak-ng run, queued one after another.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace System.Speech.Synthesis
{
    public class VoiceInfo
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public CultureInfo Culture { get; internal set; }
    }

    public class InstalledVoice
    {
        /// <summary>
        /// Always true and read-only in this stub, while System.Speech lets Enabled be set to turn
        /// a voice off.
        /// </summary>
        public bool Enabled { get; } = true;
        public VoiceInfo VoiceInfo { get; internal set; }
    }

    /// <summary>One queued speech: what SpeakAsync gives back and SpeakCompleted names.</summary>
    public class Prompt { internal string Text, Voice; internal bool Ssml, Done; internal int Rate, Volume; internal SynchronizationContext Context; }

    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakCompletedEventArgs(Prompt prompt, Exception error, bool cancelled) : base(error, cancelled, null) { Prompt = prompt; }
        public Prompt Prompt { get; }
    }

    public sealed class SpeechSynthesizer
    {
        readonly object _lock = new object();
        readonly Queue<Prompt> _queue = new Queue<Prompt>();
        Prompt _running;
        Process _process;
        string _voice = "";
        ReadOnlyCollection<InstalledVoice> _voices;

        /// <summary>
        /// Unlike System.Speech, which throws ArgumentOutOfRangeException for a Rate outside
        /// -10..10, this stub takes any value, and the speaking loop clamps the resulting speed to
        /// 80..450 words a minute.
        /// </summary>
        public int Rate { get; set; }
        /// <summary>
        /// Any value is taken here and passed to espeak-ng as its amplitude, while System.Speech
        /// throws ArgumentOutOfRangeException outside 0..100.
        /// </summary>
        public int Volume { get; set; } = 100;
        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        [DllImport("libc", EntryPoint = "kill")]
        static extern int Kill(int pid, int signal);
        const int SIGCONT = 18, SIGSTOP = 19;

        /// <summary>The voices of `espeak-ng --voices`, read once: Id the voice file, Culture its first language code that CultureInfo knows.</summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => _voices ?? (_voices = ReadVoices());

        static ReadOnlyCollection<InstalledVoice> ReadVoices()
        {
            var list = new List<InstalledVoice>();
            var psi = new ProcessStartInfo("espeak-ng", "--voices") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var p = Process.Start(psi))
            {
                p.StandardOutput.ReadLine();
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null)
                {
                    // Pty Language Age/Gender VoiceName File (other language priority)...
                    var cols = Regex.Split(line.Trim(), @"\s+");
                    if (cols.Length < 5) continue;
                    var codes = new[] { cols[1] }.Concat(Regex.Matches(line, @"\(([^ ()]+) \d+\)").Cast<Match>().Select(m => m.Groups[1].Value));
                    list.Add(new InstalledVoice
                    {
                        VoiceInfo = new VoiceInfo { Id = cols[4], Name = cols[3], Culture = codes.Select(CultureOf).FirstOrDefault(c => c != null) ?? CultureInfo.InvariantCulture }
                    });
                }
            }
            return list.AsReadOnly();
        }

        static CultureInfo CultureOf(string code)
        {
            try { return CultureInfo.GetCultureInfo(code); } catch (CultureNotFoundException) { return null; }
        }

        public void SelectVoice(string name)
        {
            var v = GetInstalledVoices().FirstOrDefault(i => i.VoiceInfo.Name == name)
                ?? throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
            _voice = v.VoiceInfo.Id;
        }

        public Prompt SpeakAsync(string textToSpeak) => Enqueue(textToSpeak, false);
        public Prompt SpeakSsmlAsync(string textToSpeak) => Enqueue(textToSpeak, true);

        Prompt Enqueue(string text, bool ssml)
        {
            var prompt = new Prompt { Text = text, Ssml = ssml, Voice = _voice, Rate = Rate, Volume = Volume, Context = SynchronizationContext.Current };
            lock (_lock)
            {
                _queue.Enqueue(prompt);
                if (_running != null) return prompt;
                _running = prompt;
            }
            Task.Run(() => SpeakQueue());
            return prompt;
        }

        void SpeakQueue()
        {
            while (true)
            {
                Prompt prompt;
                lock (_lock)
                {
                    if (_queue.Count == 0) { _running = null; return; }
                    _running = prompt = _queue.Dequeue();
                }
                Exception error = null;
                try
                {
                    // espeak-ng's speed is in words a minute (175 by default); Rate -10..10 spans a third to three times that.
                    int wpm = (int)Math.Max(80, Math.Min(450, 175 * Math.Pow(3, prompt.Rate / 10.0)));
                    var args = (prompt.Ssml ? "-m " : "") + (prompt.Voice != "" ? "-v " + prompt.Voice + " " : "") + "-s " + wpm + " -a " + prompt.Volume + " --stdin";
                    var p = new Process { StartInfo = new ProcessStartInfo("espeak-ng", args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true } };
                    lock (_lock) { if (prompt.Done) continue; p.Start(); _process = p; }
                    var input = Encoding.UTF8.GetBytes(prompt.Text);
                    p.StandardInput.BaseStream.Write(input, 0, input.Length);
                    p.StandardInput.Close();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    lock (_lock) _process = null;
                }
                catch (Exception ex) { error = ex; }
                Complete(prompt, error, false);
            }
        }

        void Complete(Prompt prompt, Exception error, bool cancelled)
        {
            lock (_lock) { if (prompt.Done) return; prompt.Done = true; }
            // Raised later on the speaker's context, even for a prompt cancelled there, as the real one does.
            var e = new SpeakCompletedEventArgs(prompt, error, cancelled);
            if (prompt.Context == null) SpeakCompleted?.Invoke(this, e);
            else prompt.Context.Post(_ => SpeakCompleted?.Invoke(this, e), null);
        }

        public void Pause() { lock (_lock) if (_process != null) Kill(_process.Id, SIGSTOP); }
        public void Resume() { lock (_lock) if (_process != null) Kill(_process.Id, SIGCONT); }

        public void SpeakAsyncCancelAll()
        {
            List<Prompt> cancelled;
            lock (_lock)
            {
                cancelled = _queue.ToList();
                _queue.Clear();
                if (_running != null) cancelled.Insert(0, _running);
                try { _process?.Kill(); } catch (InvalidOperationException) { }
            }
            foreach (var prompt in cancelled) Complete(prompt, null, true);
        }
    }
}
