using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Feedback;
using Xunit;

// The merge of a DASH video stream and audio stream. The streams are made here by ffmpeg's dash
// muxer (single-file, fragmented, as a DASH site serves them).
public class Mp4MergeTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "mp4merge-" + Guid.NewGuid().ToString("N"));
    private readonly string video, audio;

    public Mp4MergeTests()
    {
        Directory.CreateDirectory(dir);
        Run("ffmpeg", "-nostdin -v error -f lavfi -i testsrc=size=64x48:rate=10 -f lavfi -i sine=sample_rate=8000 -t 2 -map 0:v -map 1:a -c:v mpeg4 -g 10 -c:a aac -f dash -single_file 1 -single_file_name stream$RepresentationID$.mp4 -seg_duration 1 m.mpd");
        video = Path.Combine(dir, "stream0.mp4");
        audio = Path.Combine(dir, "stream1.mp4");
    }

    public void Dispose() => Directory.Delete(dir, true);

    private string Run(string tool, string arguments)
    {
        var start = new ProcessStartInfo(tool, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = Process.Start(start))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    private string PacketHash(string file, string stream) => Run("ffmpeg", "-nostdin -v error -i " + file + " -map 0:" + stream + " -c copy -f streamhash -").Split(',').Last();

    [Fact]
    public async Task VideoAndAudioStreamsMergeIntoOneMp4()
    {
        string output = await MediaMerger.MergeAsync(video, audio, dir, CancellationToken.None);

        // Both tracks play for the two seconds the streams hold.
        string probe = Run("ffprobe", "-v error -show_entries stream=codec_type,duration -of csv=p=0 " + output);
        Assert.Equal(new[] { "video,2.000000", "audio,2.000000" }, probe.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        // Every packet of both tracks is copied unchanged, from the right place.
        Assert.Equal(PacketHash(video, "v"), PacketHash(output, "v"));
        Assert.Equal(PacketHash(audio, "a"), PacketHash(output, "a"));
    }

    [Fact]
    public async Task MalformedInputEndsInFormatErrorAndLeavesNoOutput()
    {
        byte[] bytes = File.ReadAllBytes(video);
        string truncated = Path.Combine(dir, "truncated.mp4"), page = Path.Combine(dir, "page.mp4"), plain = Path.Combine(dir, "plain.mp4"), hybrid = Path.Combine(dir, "hybrid.mp4");
        File.WriteAllBytes(truncated, bytes.Take(bytes.Length - 100).ToArray());
        File.WriteAllText(page, "<html>403 Forbidden</html>");
        // A plain MP4 lists all its samples in moov, which the merge does not read; a fragmented
        // one without empty_moov lists its first fragment there.
        Run("ffmpeg", "-nostdin -v error -i stream0.mp4 -c copy plain.mp4");
        Run("ffmpeg", "-nostdin -v error -i stream0.mp4 -c copy -movflags frag_keyframe hybrid.mp4");

        // The last pair swaps the streams: the video file has no sound track.
        foreach (var pair in new[] { new[] { truncated, audio }, new[] { page, audio }, new[] { plain, audio }, new[] { hybrid, audio }, new[] { audio, video } })
        {
            var error = await Assert.ThrowsAsync<IOException>(() => MediaMerger.MergeAsync(pair[0], pair[1], dir, CancellationToken.None));
            Assert.Equal(BoxReader.InvalidMp4().Message, error.Message);
            Assert.Empty(Directory.GetFiles(dir, "merge-*"));
        }
    }
}
