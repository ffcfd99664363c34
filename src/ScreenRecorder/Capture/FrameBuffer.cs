/*
 * Holds one BGRA frame, four bytes per pixel with no row padding, in an array that is grown on
 * demand and reused; SwapWith trades arrays between two buffers so frames move without a pixel
 * copy.
 */
namespace ScreenRecorder.Capture;

/// <summary>
/// A BGRA8 image that owns its own pixel memory.
/// </summary>
public sealed class FrameBuffer
{
    public byte[] Data { get; private set; } = Array.Empty<byte>();

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Stride => Width * 4;
    public int ByteLength => Stride * Height;
    public bool HasContent { get; set; }

    public void EnsureSize(int width, int height)
    {
        // Shrinking keeps the larger array, so 100x100 then 50x50 leaves Data at 40000 bytes with
        // ByteLength 10000; any size change clears HasContent.
        if (Width == width && Height == height && Data.Length >= width * height * 4)
            return;

        Width = width;
        Height = height;
        var needed = width * height * 4;
        if (Data.Length < needed)
            Data = new byte[needed];
        HasContent = false;
    }

    public void Clear() => Array.Clear(Data, 0, ByteLength);

    public void CopyFrom(FrameBuffer other)
    {
        EnsureSize(other.Width, other.Height);
        // Copies only the source's ByteLength, not its whole array.
        Buffer.BlockCopy(other.Data, 0, Data, 0, other.ByteLength);
        HasContent = other.HasContent;
    }

    /// <summary>Swap buffer contents without copying pixel data.</summary>
    public void SwapWith(FrameBuffer other)
    {
        (Data, other.Data) = (other.Data, Data);
        (Width, other.Width) = (other.Width, Width);
        (Height, other.Height) = (other.Height, Height);
        (HasContent, other.HasContent) = (other.HasContent, HasContent);
    }
}
