namespace ObneTix.App.Services;

/// <summary>Keeps the sign-in token in one file between runs.</summary>
public sealed class TokenStore(string path)
{
    /// <summary>The saved token, or null when there is none or it cannot be read.</summary>
    public string? Load()
    {
        try
        {
            var token = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            return token.Length == 0 ? null : token;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Throws when the file cannot be written; the login screen reports it.</summary>
    public void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, token);
    }

    public void Clear()
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
