// Stand-in for the Gemstone binary parsing interfaces (namespace Gemstone.IO.Parsing). Not the library's own code.
namespace Gemstone.IO.Parsing;

/// <summary>
/// A type that writes and reads itself as a binary image.
/// </summary>
public interface ISupportBinaryImage
{
    int BinaryLength { get; }

    int GenerateBinaryImage(byte[] buffer, int startIndex);

    int ParseBinaryImage(byte[] buffer, int startIndex, int length);
}

/// <summary>
/// Extensions of <see cref="ISupportBinaryImage"/>.
/// </summary>
public static class ISupportBinaryImageExtensions
{
    /// <summary>
    /// Returns the binary image of <paramref name="imageSource"/> in a new buffer.
    /// </summary>
    public static byte[] BinaryImage(this ISupportBinaryImage imageSource)
    {
        byte[] buffer = new byte[imageSource.BinaryLength];
        imageSource.GenerateBinaryImage(buffer, 0);
        return buffer;
    }
}
