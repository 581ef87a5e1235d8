namespace Golems.WinForms.IO;

/// <summary>
/// Writes a file through a temporary file beside it, which replaces the file only on
/// <see cref="Commit"/>; disposing without a commit deletes the temporary file and leaves the
/// original as it was.
/// </summary>
internal sealed class ReplacementFile : IDisposable
{
    private readonly string _path;
    private readonly string _tempPath;
    private FileStream? _stream;
    private bool _committed;

    public ReplacementFile(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        _path = Path.GetFullPath(path);
        _tempPath = Path.Combine(Path.GetDirectoryName(_path)!, "." + Path.GetFileName(_path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        _stream = new FileStream(_tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Gets the stream of the temporary file.
    /// </summary>
    public Stream Stream
    {
        get
        {
            ObjectDisposedException.ThrowIf(_stream is null, this);
            return _stream!;
        }
    }

    /// <summary>
    /// Flushes and closes the temporary file and moves it over the file being replaced.
    /// </summary>
    public void Commit()
    {
        ObjectDisposedException.ThrowIf(_stream is null, this);

        _stream!.Flush(flushToDisk: true);
        _stream.Dispose();
        _stream = null;

        if (File.Exists(_path))
        {
            File.Replace(_tempPath, _path, destinationBackupFileName: null);
        }
        else
        {
            File.Move(_tempPath, _path);
        }

        _committed = true;
    }

    public void Dispose()
    {
        _stream?.Dispose();
        _stream = null;

        if (!_committed)
        {
            try
            {
                File.Delete(_tempPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
