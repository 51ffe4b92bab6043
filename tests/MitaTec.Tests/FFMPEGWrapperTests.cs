/*
 * Runs FFMPEGWrapper against the real ffmpeg, reached through a symlink named ffmpeg.exe in a new
 * temporary folder for each test instance. One test converts a three-second tone and checks the
 * result with ffprobe and the last progress value. The other feeds text to ffmpeg and expects the
 * task to fail.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MitaTec;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace MitaTec.Tests
{
    /// <summary>
    /// Debian's ffmpeg, linked as ffmpeg.exe in the folder passed as the path.
    /// </summary>
    public class FFMPEGWrapperTests
    {
        private readonly string dir = Scripts.NewFolder();

        public FFMPEGWrapperTests()
        {
            Scripts.Run("ln", "-s /usr/bin/ffmpeg \"" + Path.Combine(dir, "ffmpeg.exe") + "\"");
        }

        [Theory]
        [InlineData("mp3", "320K", ".mp3", "mp3,320000")]
        [InlineData("libvorbis", "128K", ".ogg", "vorbis,128000")]
        public async Task DecodeConvertsTheDownloadIntoTheTrackFile(string format, string quality, string extension, string codecAndRate)
        {
            string tmpPath = Path.Combine(dir, "Song (1).tmp");
            WaveFileWriter.CreateWaveFile16(tmpPath, new SignalGenerator(44100, 2) { Frequency = 440 }.Take(TimeSpan.FromSeconds(3)));
            // ChangeExtension turns "Song (1).tmp" into "Song (1).mp3" or "Song (1).ogg", the file
            // the wrapper writes.
            string actualPath = Path.Combine(dir, "Song (1)" + extension);
            // An existing file at that path checks that -y lets ffmpeg overwrite it.
            File.Create(actualPath).Close();
            var wrapper = new FFMPEGWrapper(dir, tmpPath);
            decimal percentage = -1;
            wrapper.ProgressDownload += (sender, e) => percentage = e.Percentage;

            await wrapper.Decode(format, quality, extension, new CancellationTokenSource().Token);

            // With csv=p=0, ffprobe prints codec_name,bit_rate for the one stream, so 320K expects
            // "mp3,320000".
            Assert.Equal(codecAndRate, Scripts.Run("ffprobe", "-v error -show_entries stream=codec_name,bit_rate -of csv=p=0 \"" + actualPath + "\""));
            // Starting at -1 makes a run that raised no progress fail, and a time past the 3 s
            // duration is capped at 100.
            Assert.InRange(percentage, 90m, 100m);
        }

        [Fact]
        public async Task DecodeFailsOnADownloadThatIsNotAudio()
        {
            string tmpPath = Path.Combine(dir, "Song.tmp");
            File.WriteAllText(tmpPath, "<html>not audio</html>");
            var wrapper = new FFMPEGWrapper(dir, tmpPath);
            var cancel = new CancellationTokenSource();

            var error = await Assert.ThrowsAsync<Exception>(() => wrapper.Decode("mp3", "256K", ".mp3", cancel.Token));
            Assert.Contains("Song.tmp", error.Message);
            // Removing the failed track cancels its token after ffmpeg has exited.
            cancel.Cancel();
        }
    }
}
