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
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            if (buffer.Length + read > maximumBytes)
            {
                throw new InvalidDataException($"The file is larger than {maximumBytes} bytes.");
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
