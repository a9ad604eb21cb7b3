// Stand-in for the Godot engine: FileAccess and DirAccess over the real file system (res:// and user:// are
// mapped by ProjectSettings.GlobalizePath).
using System.Text;

namespace Godot;

public partial class FileAccess : RefCounted
{
    public enum ModeFlags : long { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    [ThreadStatic] static Error _openError;
    FileStream? _stream;

    FileAccess() { }

    /// <summary>Opens the file, or returns null (see GetOpenError). Write truncates, as in the engine.</summary>
    public static FileAccess? Open(string path, ModeFlags flags)
    {
        var file = ProjectSettings.GlobalizePath(path);
        try
        {
            var (mode, access) = flags switch
            {
                ModeFlags.Read => (FileMode.Open, System.IO.FileAccess.Read),
                ModeFlags.Write => (FileMode.Create, System.IO.FileAccess.Write),
                ModeFlags.ReadWrite => (FileMode.Open, System.IO.FileAccess.ReadWrite),
                _ => (FileMode.Create, System.IO.FileAccess.ReadWrite),
            };
            // Unbuffered, so what is stored reaches the file even if the object is never disposed.
            var stream = new FileStream(file, mode, access, FileShare.ReadWrite, 1);
            _openError = Error.Ok;
            return new FileAccess { _stream = stream };
        }
        catch (FileNotFoundException) { _openError = Error.FileNotFound; }
        catch (DirectoryNotFoundException) { _openError = Error.FileBadPath; }
        catch (UnauthorizedAccessException) { _openError = Error.FileNoPermission; }
        catch (IOException) { _openError = Error.FileCantOpen; }
        return null;
    }

    public static Error GetOpenError() => _openError;
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>The whole file, or an empty array when it can't be read.</summary>
    public static byte[] GetFileAsBytes(string path)
    {
        try { return File.ReadAllBytes(ProjectSettings.GlobalizePath(path)); }
        catch (Exception) { return []; }
    }

    public static string GetFileAsString(string path) => Encoding.UTF8.GetString(GetFileAsBytes(path));

    public bool IsOpen() => _stream is not null;

    /// <summary>The whole file as UTF-8 text.</summary>
    public string GetAsText(bool skipCr = false)
    {
        if (_stream is null) return "";
        _stream.Position = 0;
        using var reader = new StreamReader(_stream, Encoding.UTF8, true, 4096, leaveOpen: true);
        var text = reader.ReadToEnd();
        return skipCr ? text.Replace("\r", "") : text;
    }

    public bool StoreString(string @string) => StoreBuffer(Encoding.UTF8.GetBytes(@string));
    public bool StoreLine(string line) => StoreString(line + "\n");

    public bool StoreBuffer(byte[] buffer)
    {
        if (_stream is null) return false;
        _stream.Write(buffer);
        return true;
    }

    public void Close()
    {
        _stream?.Dispose();
        _stream = null;
    }

    protected override void Dispose(bool disposing)
    {
        Close();
        base.Dispose(disposing);
    }
}

public partial class DirAccess : RefCounted
{
    string _dir = "";

    DirAccess() { }

    /// <summary>The folder, or null when it doesn't exist.</summary>
    public static DirAccess? Open(string path)
    {
        var dir = ProjectSettings.GlobalizePath(path);
        return Directory.Exists(dir) ? new DirAccess { _dir = dir } : null;
    }

    /// <summary>Names of the files (not folders) in the folder, sorted.</summary>
    public string[] GetFiles() =>
        Directory.Exists(_dir) ? Directory.GetFiles(_dir).Select(p => Path.GetFileName(p)).OrderBy(n => n, StringComparer.Ordinal).ToArray() : [];

    public string[] GetDirectories() =>
        Directory.Exists(_dir) ? Directory.GetDirectories(_dir).Select(p => Path.GetFileName(p)).OrderBy(n => n, StringComparer.Ordinal).ToArray() : [];

    public static bool DirExistsAbsolute(string path) => Directory.Exists(ProjectSettings.GlobalizePath(path));

    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
        catch (Exception) { return Error.CantCreate; }
    }
}
