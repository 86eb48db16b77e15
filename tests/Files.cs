/*
 * Checks the WAV loader on RIFF files built byte by byte, and plays the example program as a child
 * process. Those runs check that picks outlast a restart, that the multiplayer ready-up reaches a
 * run, and how a sound delays the quit. Chunk, Fmt and Wave assemble the files into temporary
 * paths that Wav.Load reads. Play starts example.dll under dotnet in a given working folder,
 * writes all input at once and returns the output and exit code. Each test makes its own folder
 * with NewFolder, so the config file written under it can't carry picks from one test into
 * another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PickYourNumber.Tests
{
    public class Files
    {
        /// <summary>
        /// A chunk is its tag, a 32-bit length in BitConverter's byte order, the body, then one
        /// zero pad byte when the body length is odd (body.Length &amp; 1). A 3-byte LIST chunk
        /// therefore takes 12 bytes, and the length argument lets the header claim more than the
        /// body holds.
        /// </summary>
        static byte[] Chunk(string tag, byte[] body, int? length = null) =>
            Encoding.ASCII.GetBytes(tag).Concat(BitConverter.GetBytes(length ?? body.Length)).Concat(body)
                .Concat(new byte[body.Length & 1]).ToArray();

        /// <summary>
        /// The fmt body holds format, channels and rate, then byte rate and block align derived
        /// from them, then bits. Fmt(1, 2, 2, 16) gives a byte rate of 8 and a block align of 4.
        /// </summary>
        static byte[] Fmt(short format, short channels, int rate, short bits) =>
            Chunk("fmt ", BitConverter.GetBytes(format).Concat(BitConverter.GetBytes(channels)).Concat(BitConverter.GetBytes(rate))
                .Concat(BitConverter.GetBytes(rate * channels * bits / 8)).Concat(BitConverter.GetBytes((short)(channels * bits / 8)))
                .Concat(BitConverter.GetBytes(bits)).ToArray());

        static string Wave(params byte[][] chunks)
        {
            byte[] body = Encoding.ASCII.GetBytes("WAVE").Concat(chunks.SelectMany(c => c)).ToArray();
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Chunk("RIFF", body));
            return path;
        }

        [Fact]
        public void WavSkipsUnknownAndOddChunksAndCutsDataToTheFile()
        {
            // 10 bytes of stereo are 5 samples, trimmed to 2 whole frames: 1 s at 2 Hz.
            Assert.Equal(1f, Wav.Load(Wave(Chunk("LIST", new byte[3]), Fmt(1, 2, 2, 16), Chunk("data", new byte[10]))).length);
            // The header claims 1000 bytes but only 8 follow, so only those count: 4 mono 16-bit
            // samples at 4 Hz make 1 s.
            Assert.Equal(1f, Wav.Load(Wave(Fmt(1, 1, 4, 16), Chunk("data", new byte[8], 1000))).length);
            // A format of 3 here, and 8-bit PCM on the next line, are both expected to give null.
            Assert.Null(Wav.Load(Wave(Fmt(3, 1, 4, 32), Chunk("data", new byte[16]))));
            Assert.Null(Wav.Load(Wave(Fmt(1, 1, 4, 8), Chunk("data", new byte[16]))));
        }

        // The start program as a child process, in its own working folder (and so settings).
        static (string output, int code) Play(string dir, string input, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            foreach (string a in args) start.ArgumentList.Add(a);
            using Process p = Process.Start(start);
            // Closing stdin makes the program's ReadLine return null, which ends its loop.
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            return (output, p.ExitCode);
        }

        static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        [Fact]
        public void PicksAreRememberedAfterTheProgramRestarts()
        {
            string dir = NewFolder();
            // The second run shares this folder, so its keypad can show #42 only from what the
            // first run saved there.
            Play(dir, "start\n4\n2\nenter\n");
            Assert.Contains("| #42\n", Play(dir, "start\n").output);
        }

        [Fact]
        public void MultiplayerReadyUpOpensTheKeypadThenStartsTheRunWithThePicks()
        {
            string output = Play(NewFolder(), "start\nstart\n4\n2\nenter\n1\n7\nenter\n1\n5\n0\nenter\nstart\n", "--together").output;
            Assert.Contains("This run: #42, age 17, height 150cm.", output);
            // The second click was ignored, and once confirmed a ready-up goes straight through.
            string after = output.Substring(output.IndexOf("Run: "));
            Assert.StartsWith("Run: number 42, age 17, height 150 cm\nRun: ", after);
            Assert.DoesNotContain("PICK", after);
            // load readies with true and is expected to reach a run with no keypad shown.
            string load = Play(NewFolder(), "load\n", "--together").output;
            Assert.Contains("Run: ", load);
            Assert.DoesNotContain("PICK", load);
        }

        static float QuitTime(string output) =>
            float.Parse(output.Split("The game quit at ")[1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void TheSecretCodeQuitsTheGameAfterItsSound()
        {
            // The bare run has no sound file and gives the time at which the same input quits
            // without it.
            string dir = NewFolder(), input = "start\n2\n2\n9\n6\nwait 2\n";
            var (output, code) = Play(dir, input);
            Assert.Equal(0, code);
            float bare = QuitTime(output);
            string media = Path.Combine(AppContext.BaseDirectory, "PickYourNumber");
            Directory.CreateDirectory(media);
            // A second of sound at 4 Hz.
            File.Copy(Wave(Fmt(1, 1, 4, 16), Chunk("data", new byte[8])), Path.Combine(media, "jumpscare.wav"), true);
            try
            {
                // Both runs type the same input, so the difference in quit time comes from the
                // sound alone.
                Assert.InRange(QuitTime(Play(dir, input).output) - bare, 0.7f, 0.8f);
            }
            finally
            {
                // The folder is removed even on failure, so other tests never find the sound.
                Directory.Delete(media, true);
            }
        }
    }
}
