/*
 * Checks how call audio becomes a WAV file and how queued WAV files are uploaded, kept or deleted.
 * CallRecordingService writes a mixed mono recording under a temporary root.
 * RecordingQueue.ProcessAsync then walks that root and the pending folder for the upload URL,
 * posting each file through a FakeHandler that records the requests and answers with a chosen
 * status. Each test builds its WAVs with Wav, whose size fields can be set wrong on purpose, then
 * checks the requests sent and the files left on disk.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using Garbenia.Models;
using Garbenia.Services;
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace Garbenia.Tests;

public sealed class RecordingTests : IDisposable
{
    private const string UploadUrl = "https://recordings.garbenia.example/upload";
    /// <summary>
    /// The expected samples and the recorder both use this one PCMU format, so expected and written
    /// samples come from the same decoding.
    /// </summary>
    private static readonly AudioFormat Pcmu = new(AudioCodecsEnum.PCMU, 0);
    private readonly TempFolder _temp = new();
    /// <summary>
    /// Files last written before this point count as old enough to delete when there is no upload
    /// URL; xUnit builds a new instance per test, so each test gets its own value.
    /// </summary>
    private readonly DateTime _cutoff = DateTime.UtcNow.AddDays(-30);

    public void Dispose() => _temp.Dispose();

    private string Root => _temp.File("recordings");
    /// <summary>
    /// This is the folder RecordingQueue picks for files waiting on this upload URL; tests put
    /// queued files here, while legacy files go straight into Root.
    /// </summary>
    private string Pending => RecordingQueue.Destination(Root, UploadUrl);

    /// <summary>A 16-bit mono 8 kHz WAV with the given RIFF and data sizes written as-is.</summary>
    private static byte[] Wav(int dataBytes, uint riffSize, uint dataSize)
    {
        var wav = new byte[44 + dataBytes];
        "RIFF"u8.CopyTo(wav);
        // A correct RIFF size is 36 plus dataBytes, as in Wav(320, 356, 320); callers pass 0 to
        // get a header the queue has to repair.
        BinaryPrimitives.WriteUInt32LittleEndian(wav.AsSpan(4), riffSize);
        "WAVEfmt "u8.CopyTo(wav.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(wav.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(wav.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(wav.AsSpan(22), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(wav.AsSpan(24), 8000);
        // The byte rate is 8000 samples times 2 bytes, and the block align below is 1 channel
        // times 2 bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(wav.AsSpan(28), 16000);
        BinaryPrimitives.WriteUInt16LittleEndian(wav.AsSpan(32), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(wav.AsSpan(34), 16);
        "data"u8.CopyTo(wav.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(wav.AsSpan(40), dataSize);
        return wav;
    }

    private RecordingQueue Queue(FakeHandler handler) => new(Root, _temp.Log(), new HttpClient(handler));

    [Fact]
    public void WritesBothSidesMixedAndClampedToTheWav()
    {
        // Two loud samples of each sign, then quieter ones; the remote side ends early.
        byte[] sent = [0x80, 0x00, .. Enumerable.Range(0, 158).Select(i => (byte)(0x90 + i % 0x60))];
        byte[] received = [0x80, 0x00, .. Enumerable.Range(0, 98).Select(i => (byte)(0x10 + i % 0x60))];
        // The expected samples come from SIPSorcery's own decoder, so the test checks the mixing,
        // not the decoding.
        var local = new AudioEncoder().DecodeAudio(sent, Pcmu);
        var remote = new AudioEncoder().DecodeAudio(received, Pcmu);
        var recorder = new CallRecordingService(new RecordingSettings { Enabled = true }, _temp.Log(), Root);

        recorder.Start("call-1");
        recorder.Audio(true, Pcmu, sent);
        recorder.Audio(false, Pcmu, received);
        recorder.Finish();

        var path = Assert.Single(Directory.GetFiles(Root, "*.wav"));
        Assert.StartsWith(RecordingQueue.FileId("call-1") + "-", Path.GetFileName(path));
        using var reader = new WaveFileReader(path);
        Assert.Equal((8000, 16, 1), (reader.WaveFormat.SampleRate, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Channels));
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        var mixed = Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, i * 2)).ToArray();
        // The output length follows the longer side, so 160 local samples against 100 remote ones
        // give 160.
        Assert.Equal(local.Length, mixed.Length);
        // Summed and scaled, these two samples fall outside the range of short, so the writer must
        // clamp them rather than let them wrap.
        Assert.Equal(new[] { short.MaxValue, short.MinValue }, mixed[..2]);
        // From index 100 on, the remote side adds 0, so each sample is the local one times 0.7,
        // truncated toward zero by the cast.
        for (var i = 2; i < mixed.Length; i++)
            Assert.Equal((short)((local[i] + (i < remote.Length ? remote[i] : 0)) * 0.7), mixed[i]);
    }

    [Fact]
    public async Task UploadsPendingAndLegacyRecordingsAndDeletesThemOn200()
    {
        const string legacy = "123_456_2024_01_02_03_04_5.wav";
        Directory.CreateDirectory(Pending);
        File.WriteAllBytes(Path.Combine(Pending, "queued.wav"), Wav(320, 356, 320));
        File.WriteAllBytes(Path.Combine(Root, legacy), Wav(160, 196, 160));
        var handler = new FakeHandler(HttpStatusCode.OK);

        // An empty ApiKey means neither request is expected to carry an Authorization header.
        await Queue(handler).ProcessAsync(new RecordingSettings { UploadUrl = UploadUrl, ApiKey = "" }, _cutoff);

        Assert.All(handler.Requests, sent =>
        {
            Assert.Equal(HttpMethod.Post, sent.Request.Method);
            Assert.Equal(UploadUrl, sent.Request.RequestUri!.ToString());
            Assert.Equal("multipart/form-data", sent.Request.Content!.Headers.ContentType!.MediaType);
            Assert.Null(sent.Request.Headers.Authorization);
        });
        var keys = handler.Requests.Select(sent => sent.Request.Headers.GetValues("Idempotency-Key").Single()).Order();
        // The queued file's key is its name without the extension, while the legacy file's key
        // comes from RecordingQueue.FileId.
        Assert.Equal(new[] { "queued", RecordingQueue.FileId(legacy) }.Order(), keys);
        // A 200 removes both files, the one in Pending as well as the one in Root.
        Assert.Empty(Directory.GetFiles(Root, "*", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData(HttpStatusCode.Accepted)]
    [InlineData(HttpStatusCode.InternalServerError)]
    public async Task KeepsTheRecordingUnlessAcceptedAsDoneAndFixesItsHeader(HttpStatusCode status)
    {
        var path = Path.Combine(Directory.CreateDirectory(Pending).FullName, "call.wav");
        // Both size fields start at 0; after processing they read 1036 (1000 plus 36) and 1000,
        // whatever the status.
        File.WriteAllBytes(path, Wav(1000, 0, 0));
        var handler = new FakeHandler(status);

        await Queue(handler).ProcessAsync(new RecordingSettings { UploadUrl = UploadUrl, ApiKey = "" }, _cutoff);

        // With 202 or 500 there is one request and the file stays; only the 200 case above deletes
        // it.
        Assert.Single(handler.Requests);
        var header = File.ReadAllBytes(path);
        Assert.Equal(1036u, BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)));
        Assert.Equal(1000u, BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(40)));
    }

    [Fact]
    public async Task AgesOutOldRecordingsWhenThereIsNoUploadUrl()
    {
        Directory.CreateDirectory(Root);
        var old = Path.Combine(Root, "old.wav");
        var recent = Path.Combine(Root, "recent.wav");
        File.WriteAllBytes(old, Wav(160, 196, 160));
        File.WriteAllBytes(recent, Wav(160, 196, 160));
        // One minute either side of the cutoff decides which file is aged out.
        File.SetLastWriteTimeUtc(old, _cutoff.AddMinutes(-1));
        File.SetLastWriteTimeUtc(recent, _cutoff.AddMinutes(1));
        var handler = new FakeHandler(HttpStatusCode.OK);

        await Queue(handler).ProcessAsync(new RecordingSettings { UploadUrl = "", ApiKey = "" }, _cutoff);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Assert.Empty(handler.Requests);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task LeavesARecordingThatIsNotACompleteWavQueued(bool headerOnly)
    {
        var path = Path.Combine(Directory.CreateDirectory(Pending).FullName, "broken.wav");
        // The file is either a header with no samples or plain text, and neither may be sent or
        // removed.
        File.WriteAllBytes(path, headerOnly ? Wav(0, 36, 0) : Encoding.ASCII.GetBytes("not a recording"));
        var handler = new FakeHandler(HttpStatusCode.OK);

        await Queue(handler).ProcessAsync(new RecordingSettings { UploadUrl = UploadUrl, ApiKey = "" }, _cutoff);

        Assert.Empty(handler.Requests);
        Assert.True(File.Exists(path));
    }
}
