namespace JalnoBex.Isolation;

using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

/// <summary>
/// The framing both ends of the worker pipe use: little-endian 32-bit values and
/// length-prefixed UTF-8 messages.
/// </summary>
internal static class PdfWorkerProtocol
{
    /// <summary>The longest message accepted; the worker is not trusted to send a sane length.</summary>
    public const int MaxMessageBytes = 64 * 1024;

    public static void WriteInt32(Stream stream, int value)
    {
        var buffer = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        stream.Write(buffer, 0, buffer.Length);
    }

    /// <exception cref="EndOfStreamException">The stream ended before four bytes arrived.</exception>
    public static int ReadInt32(Stream stream)
    {
        var buffer = new byte[4];
        stream.ReadExactly(buffer, 0, buffer.Length);
        return BinaryPrimitives.ReadInt32LittleEndian(buffer);
    }

    /// <summary>A float travels as the int with the same bits.</summary>
    public static void WriteSingle(Stream stream, float value) =>
        WriteInt32(stream, BitConverter.ToInt32(BitConverter.GetBytes(value), 0));

    public static float ReadSingle(Stream stream) =>
        BitConverter.ToSingle(BitConverter.GetBytes(ReadInt32(stream)), 0);

    public static void WriteMessage(Stream stream, string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        WriteInt32(stream, bytes.Length);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <exception cref="InvalidDataException">The length is negative or over <see cref="MaxMessageBytes"/>.</exception>
    public static string ReadMessage(Stream stream)
    {
        int length = ReadInt32(stream);
        if (length < 0 || length > MaxMessageBytes)
        {
            throw new InvalidDataException("The worker sent a message of an invalid length.");
        }

        var bytes = new byte[length];
        stream.ReadExactly(bytes, 0, length);
        return Encoding.UTF8.GetString(bytes);
    }
}
