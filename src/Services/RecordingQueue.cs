/*
 * Moves recordings into a pending folder per upload URL, deletes other stale recordings, and
 * uploads queued files as multipart POSTs. ProcessAsync sorts the root folder first, then calls
 * UploadAsync per pending file, which calls CompleteHeader so the WAV sizes match the bytes on
 * disk before sending. A file is deleted only after a 200, 201 or 204 response; every other
 * outcome leaves it for the next pass. Queued names are SHA-256 hex digests, which double as
 * idempotency keys.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Garbenia.Models;

namespace Garbenia.Services;

internal sealed class RecordingQueue(string root, LogService log, HttpClient? client = null)
{
    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 text, always 64 characters.
    /// </summary>
    internal static string FileId(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    internal static readonly string DefaultRoot = Path.Combine(SettingsService.DefaultDirectory, "recordings");
    /// <summary>
    /// A blank URL maps to the root itself; otherwise each URL gets its own pending folder, so
    /// files queued for one URL are not sent to another.
    /// </summary>
    internal static string Destination(string root, string url) =>
        string.IsNullOrWhiteSpace(url) ? root : Path.Combine(root, "pending", FileId(url));

    /// <summary>
    /// Shared by all queues unless a client is injected; redirects are not followed, so a redirect
    /// status keeps the file.
    /// </summary>
    private static readonly HttpClient UploadClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };
    /// <summary>
    /// Matching files are queued under a hashed name; any other root .wav is deleted once its last
    /// write is older than the cutoff.
    /// </summary>
    private static readonly Regex LegacyName = new(
        @"^\d*_\d*_\d{4}_\d{2}_\d{2}_\d{2}_\d{2}_(?:\d+|[0-9a-f]{32})\.wav$");

    internal async Task ProcessAsync(RecordingSettings config, DateTime cutoff, CancellationToken stop = default)
    {
        if (!Directory.Exists(root)) return;
        var destination = Destination(root, config.UploadUrl);
        foreach (var path in Directory.EnumerateFiles(root, "*.wav"))
        {
            stop.ThrowIfCancellationRequested();
            try
            {
                if (LegacyName.IsMatch(Path.GetFileName(path)))
                {
                    Directory.CreateDirectory(destination);
                    // With a blank URL the destination is the root, so the file is only renamed in
                    // place and the method returns before uploading.
                    File.Move(path, Path.Combine(destination, FileId(Path.GetFileName(path)) + ".wav"));
                }
                else if (File.GetLastWriteTimeUtc(path) < cutoff)
                    File.Delete(path);
            }
            catch (IOException ex) { log.Debug("Recording cleanup deferred: " + ex.GetType().Name); }
        }
        if (destination == root || !Directory.Exists(destination)) return;
        foreach (var path in Directory.EnumerateFiles(destination, "*.wav"))
        {
            stop.ThrowIfCancellationRequested();
            try { await UploadAsync(path, config, stop).ConfigureAwait(false); }
            catch (Exception ex) when (!stop.IsCancellationRequested) { log.Debug("Recording queued for retry: " + ex.GetType().Name); }
        }
    }

    private async Task UploadAsync(string path, RecordingSettings config, CancellationToken stop)
    {
        // FileShare.Delete lets File.Delete remove the file while this stream is open; write
        // access is needed because CompleteHeader may patch sizes.
        using var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete);
        CompleteHeader(file);
        using var request = new HttpRequestMessage(HttpMethod.Post, config.UploadUrl);
        var content = new MultipartFormDataContent();
        request.Content = content;
        var fileContent = new StreamContent(file);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        content.Add(fileContent, "file", Path.GetFileName(path));
        // The same accepted idempotency identifier may be replayed after an interruption.
        request.Headers.Add("Idempotency-Key", Path.GetFileNameWithoutExtension(path));
        if (!string.IsNullOrWhiteSpace(config.ApiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiKey);
        using var response = await (client ?? UploadClient).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop).ConfigureAwait(false);
        // Only 200, 201 and 204 count as delivered; 202 and every other status keep the file.
        if (response.StatusCode is >= System.Net.HttpStatusCode.OK and <= System.Net.HttpStatusCode.Created or System.Net.HttpStatusCode.NoContent)
        {
            File.Delete(path);
            log.Debug("Recording uploaded");
        }
        else
            log.Warn($"Recording kept for retry (HTTP {(int)response.StatusCode}).");
    }

    /// <summary>
    /// Walks chunks after the 12-byte RIFF/WAVE header to the data chunk, then sets its size to the
    /// bytes remaining and the RIFF size to file length minus 8. A 1,000,044-byte file with payload
    /// from offset 44 gets data size 1,000,000 and RIFF size 1,000,036. An empty or odd payload, no
    /// data chunk, or a size beyond uint throws, keeping the file queued. Position is reset to 0
    /// for the upload.
    /// </summary>
    private static void CompleteHeader(FileStream file)
    {
        Span<byte> chunk = stackalloc byte[12];
        file.ReadExactly(chunk);
        if (!chunk[..4].SequenceEqual("RIFF"u8) || !chunk[8..].SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Invalid recording");
        while (file.Position <= file.Length - 8)
        {
            var head = chunk[..8];
            file.ReadExactly(head);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(head[4..]);
            if (head[..4].SequenceEqual("data"u8))
            {
                var actual = checked((uint)(file.Length - file.Position));
                if (actual == 0 || (actual & 1) != 0) throw new InvalidDataException("Incomplete recording");
                if (size != actual)
                {
                    file.Position -= 4;
                    BinaryPrimitives.WriteUInt32LittleEndian(head, actual);
                    file.Write(head[..4]);
                    file.Position = 4;
                    BinaryPrimitives.WriteUInt32LittleEndian(head, checked((uint)(file.Length - 8)));
                    file.Write(head[..4]);
                    file.Flush(true);
                }
                file.Position = 0;
                return;
            }
            // Chunks are padded to even length, so an odd size skips one extra byte.
            file.Seek((long)size + (size & 1), SeekOrigin.Current);
        }
        throw new InvalidDataException("Incomplete recording");
    }
}
