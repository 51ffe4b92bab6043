/*
 * Tests YoutubeDlWrapper against shell scripts. Each wrapper gets a new temporary folder with an
 * executable script named youtube-dl.exe, whose echo lines play the program's stdout and stderr.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MitaTec;
using Xunit;

namespace MitaTec.Tests
{
    /// <summary>
    /// youtube-dl.exe is a script here.
    /// </summary>
    public class YoutubeDlWrapperTests
    {
        private static YoutubeDlWrapper Wrapper(string body)
        {
            string dir = Scripts.NewFolder();
            Scripts.Write(dir, "youtube-dl.exe", body);
            return new YoutubeDlWrapper(dir, "https://www.youtube.com/watch?v=abc", "");
        }

        [Fact]
        public async Task GetVersionCompletesWithTheLastLinePrinted()
        {
            // Two lines are printed, and only the last, 2021.12.17, is the result.
            var wrapper = Wrapper("echo 'youtube-dl'\necho 2021.12.17");
            var cancel = new CancellationTokenSource();

            Assert.Equal("2021.12.17", await wrapper.GetVersion(cancel.Token));
            // Removing a track cancels its token after the run has ended; that must not throw.
            cancel.Cancel();
        }

        [Fact]
        public async Task DownloadLineRaisesProgressWithPercentageSpeedAndEta()
        {
            // From this line the test expects 42.5 as the percentage, 1.23 without its unit as the
            // speed, and 00:05 as the ETA.
            var wrapper = Wrapper("echo '[download]  42.5% of 3.45MiB at 1.23MiB/s ETA 00:05'\necho 'Song.m4a'");
            ProgressEventArgs progress = null;
            // A slow listener holds the last line back until after the script has exited.
            wrapper.ProgressDownload += (sender, e) => { progress = e; Thread.Sleep(300); };

            // The progress line does not become the result; the file name printed after it does.
            Assert.Equal("Song.m4a", await wrapper.GetVersion());
            Assert.Equal(42.5m, progress.Percentage);
            Assert.Equal("1.23", progress.Speed);
            Assert.Equal("00:05", progress.ETA);
        }

        [Fact]
        public async Task StderrWarningIsPassedOverWhileAnotherLineFailsTheTask()
        {
            // >&2 writes the warning to stderr, which must not fail the task.
            var warned = Wrapper("echo 'WARNING: falling back to generic' >&2\necho 2021.12.17");
            Assert.Equal("2021.12.17", await warned.GetVersion());

            // Any other stderr line faults the task even though stdout still prints a version.
            var failed = Wrapper("echo 'ERROR: Unsupported URL' >&2\necho 2021.12.17");
            var error = await Assert.ThrowsAsync<Exception>(() => failed.GetVersion());
            Assert.Equal("ERROR: Unsupported URL", error.Message);
        }
    }
}
