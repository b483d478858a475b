using System;
using System.IO;
using System.IO.Hashing;
using System.Threading;
using System.Threading.Tasks;

namespace Quavilia.Launcher.Net;

/// <summary>
/// The trailing checksum of an account frame: CRC-32 over the 4-byte length and the JSON.
/// </summary>
public static class AccountFrame
{
    public static int Checksum(byte[] data, int offset, int count) => unchecked((int)Crc32.HashToUInt32(data.AsSpan(offset, count)));

    public static int Checksum(byte[] data) => Checksum(data, 0, data.Length);
}

public sealed partial class AccountProtocolConnection
{
    // A peer that closes before the buffer is full ends in EndOfStreamException.
    private static async Task Exactly(Stream stream, byte[] buffer, CancellationToken token)
    {
        for (var filled = 0; filled < buffer.Length;)
        {
            var read = await stream.ReadAsync(buffer, filled, buffer.Length - filled, token);
            if (read == 0) throw new EndOfStreamException();
            filled += read;
        }
    }
}
