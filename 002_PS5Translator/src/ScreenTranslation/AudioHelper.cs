/*
 * Reads a sample rate from a JSON file stored beside a model, and wraps raw 16-bit mono PCM bytes
 * in a 44-byte WAV header. CaptureAudioAsync starts WaitForReadyAsync on a text reader and, while
 * that runs, keeps draining a Windows named pipe into a MemoryStream through PeekNamedPipe and
 * ReadFile. This keeps pipe data moving while the other side is still writing. When a line passes
 * ContainsToken, it drains the pipe once more and hands the collected bytes to ToWavBytes. Every
 * bad, missing or failing sample-rate input falls back to 22050 Hz.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Support;

namespace ScreenTranslation;

public static class AudioHelper
{
    /// <summary>
    /// The config path is modelPath with a HashHelper suffix appended by plain string
    /// concatenation. A blank path, a missing file or any I/O exception gives 22050; otherwise
    /// ParseSampleRate decides.
    /// </summary>
    public static int ReadSampleRate(string? modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            return 22050;
        }

        string configPath = modelPath + HashHelper.LookupString(403, 8175, 5, -621230443);
        try
        {
            if (!File.Exists(configPath))
            {
                return 22050;
            }

            return ParseSampleRate(File.ReadAllText(configPath, Encoding.UTF8));
        }
        catch
        {
            return 22050;
        }
    }

    public static int ParseSampleRate(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return 22050;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // Requires an object-valued property at the root that holds an Int32 property. A
            // missing key, a non-object section, a non-integer value such as 22050.5, or a value
            // below 8000 all return 22050.
            if (!root.TryGetProperty(HashHelper.LookupString(3736, 96652, 5, -2108770671), out var section) || section.ValueKind != JsonValueKind.Object || !section.TryGetProperty(HashHelper.LookupString(3735, 96641, 11, -35416985), out var rateElement) || !rateElement.TryGetInt32(out var rate) || rate < 8000)
            {
                return 22050;
            }

            int sampleRate;
            // Accepts 8000 to 96000 inclusive, so 16000 returns 16000 while 192000 returns 22050;
            // malformed JSON throws and is caught below.
            if (rate <= 96000)
            {
                sampleRate = rate;
            }
            else
            {
                return 22050;
            }

            return sampleRate;
        }
        catch
        {
        }

        return 22050;
    }

    /// <summary>
    /// Uses an ordinal substring match, so case and culture never loosen it; null or empty lines
    /// are never a match.
    /// </summary>
    public static bool ContainsToken(string? line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return false;
        }

        return line.Contains(HashHelper.LookupString(3737, 96657, 17, -627990899), StringComparison.Ordinal);
    }

    /// <summary>
    /// Called with a zero-size buffer, it only reports how many bytes are waiting without consuming
    /// them, so DrainPipe can avoid a ReadFile that would block on an empty pipe.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "PeekNamedPipe", SetLastError = true)]
    private static extern bool PeekNamedPipe(SafeHandle pipe, IntPtr buffer, uint bufferSize, IntPtr bytesRead, out uint totalBytesAvailable, IntPtr bytesLeftThisMessage);

    [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
    private static extern bool ReadFile(SafeHandle file, byte[] buffer, uint bytesToRead, out uint bytesRead, IntPtr overlapped);

    public static byte[] ToWavBytes(ReadOnlySpan<byte> pcm, int sampleRate = 22050)
    {
        // Uses the same 8000 to 96000 window as ParseSampleRate, so an out-of-range value such as
        // 5000 is written as 22050.
        int rate = (sampleRate >= 8000 && sampleRate <= 96000) ? sampleRate : 22050;
        // Clearing the low bit rounds down to an even length so the data holds whole 16-bit
        // samples; 1001 bytes become 1000 and the odd byte is dropped.
        int dataLength = pcm.Length & -2;
        byte[] wav = new byte[44 + dataLength];
        Span<byte> header = wav.AsSpan(0, 44);
        header[0] = 82;
        header[1] = 73;
        header[2] = 70;
        header[3] = 70;
        // The RIFF size is the file length minus the first 8 bytes: (44 + data) - 8 = 36 + data.
        BinaryPrimitives.WriteInt32LittleEndian(header.Slice(4, 4), 36 + dataLength);
        header[8] = 87;
        header[9] = 65;
        header[10] = 86;
        header[11] = 69;
        header[12] = 102;
        header[13] = 109;
        header[14] = 116;
        header[15] = 32;
        // The format chunk is 16 bytes: PCM format 1, one channel, the sample rate, the byte rate,
        // a block align of 2 and 16 bits per sample.
        BinaryPrimitives.WriteInt32LittleEndian(header.Slice(16, 4), 16);
        BinaryPrimitives.WriteInt16LittleEndian(header.Slice(20, 2), (short)1);
        BinaryPrimitives.WriteInt16LittleEndian(header.Slice(22, 2), (short)1);
        BinaryPrimitives.WriteInt32LittleEndian(header.Slice(24, 4), rate);
        // Byte rate is one channel times 2 bytes times the rate, so 22050 Hz gives 44100 bytes per
        // second.
        BinaryPrimitives.WriteInt32LittleEndian(header.Slice(28, 4), rate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(header.Slice(32, 2), (short)2);
        BinaryPrimitives.WriteInt16LittleEndian(header.Slice(34, 2), (short)16);
        header[36] = 100;
        header[37] = 97;
        header[38] = 116;
        header[39] = 97;
        BinaryPrimitives.WriteInt32LittleEndian(header.Slice(40, 4), dataLength);
        if (dataLength > 0)
        {
            pcm.Slice(0, dataLength).CopyTo(wav.AsSpan(44));
        }

        return wav;
    }

    public static async Task<byte[]> CaptureAudioAsync(SafeHandle? pipeHandle, TextReader reader, int sampleRate, CancellationToken cancellationToken)
    {
        // Returns null instead of throwing when not on Windows or when the handle is missing,
        // invalid or closed.
        if (!OperatingSystem.IsWindows() || pipeHandle == null || pipeHandle.IsInvalid || pipeHandle.IsClosed)
        {
            return null;
        }

        // The reader task runs alongside the drain loop; the pipe is emptied while the ready line
        // is awaited.
        Task<bool> readyTask = WaitForReadyAsync(reader, cancellationToken);
        byte[] buffer = new byte[32768];
        using MemoryStream ms = new MemoryStream(65536);
        while (!readyTask.IsCompleted)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int count = DrainPipe(pipeHandle, buffer, ms);
            if (!readyTask.IsCompleted && count == 0)
            {
                // Backs off only when a pass read nothing, waking after 2 ms or as soon as the
                // ready task ends. WhenAny does not throw on a cancelled delay, so cancellation
                // surfaces through ThrowIfCancellationRequested on the next pass.
                await Task.WhenAny(readyTask, Task.Delay(2, cancellationToken)).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        // Awaiting rethrows any exception or cancellation from the reader; false means the stream
        // ended without the token.
        if (!(await readyTask.ConfigureAwait(continueOnCapturedContext: false)))
        {
            return null;
        }

        // Picks up bytes written between the last loop pass and the token line; fewer than 2 bytes
        // means no whole sample, so null is returned.
        DrainPipe(pipeHandle, buffer, ms);
        if (ms.Length < 2)
        {
            return null;
        }

        // Reuses the stream's internal buffer to skip the copy ToArray makes; segment.Count is the
        // written length, not the capacity.
        if (ms.TryGetBuffer(out var segment) && segment.Array != null)
        {
            return ToWavBytes(segment.Array.AsSpan(segment.Offset, segment.Count), sampleRate);
        }

        return ToWavBytes(ms.ToArray(), sampleRate);
    }

    private static async Task<bool> WaitForReadyAsync(TextReader reader, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (line == null)
            {
                break;
            }

            if (ContainsToken(line))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads at most one buffer per ReadFile call: with 40000 bytes waiting and a 32768-byte
    /// buffer, it reads 32768, peeks again, then reads 7232. It stops on a closed handle, a failed
    /// peek, nothing waiting, or a failed or empty read, and returns the bytes appended.
    /// </summary>
    private static int DrainPipe(SafeHandle pipeHandle, byte[] buffer, MemoryStream output)
    {
        int total = 0;
        while (!pipeHandle.IsClosed && PeekNamedPipe(pipeHandle, IntPtr.Zero, 0u, IntPtr.Zero, out var available, IntPtr.Zero) && available > 0)
        {
            uint toRead = (available > buffer.Length) ? ((uint)buffer.Length) : available;
            if (!ReadFile(pipeHandle, buffer, toRead, out var read, IntPtr.Zero) || read == 0)
            {
                break;
            }

            output.Write(buffer, 0, (int)read);
            total += (int)read;
        }

        return total;
    }
}
