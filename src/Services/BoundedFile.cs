using System.IO;

namespace MayoPrompt.Services;

public static class BoundedFile
{
    /// <summary>
    /// Reads at most one byte past the bound, so an oversized or growing file is rejected
    /// without being loaded whole.
    /// </summary>
    public static byte[] ReadAllBytes(string path, long maximumBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.CanSeek && stream.Length > maximumBytes)
        {
            throw new InvalidDataException($"The file is larger than {maximumBytes} bytes.");
        }

        using var buffer = new MemoryStream();
        byte[] chunk = new byte[81920];
        int read;
        while ((read = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, maximumBytes + 1 - buffer.Length))) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > maximumBytes)
            {
                throw new InvalidDataException($"The file is larger than {maximumBytes} bytes.");
            }
        }
        return buffer.ToArray();
    }
}
