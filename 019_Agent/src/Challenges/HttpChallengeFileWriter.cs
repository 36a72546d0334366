namespace Agent.Challenges;

/// <summary>
/// Writes the HTTP-01 challenge file <c>&lt;webroot&gt;/.well-known/&lt;carpeta&gt;/&lt;token&gt;</c> holding the key
/// authorization, for the web server that serves that root, and removes it afterwards. The token and the folder
/// are single path segments, so nothing is written outside the web root's <c>.well-known</c>.
/// </summary>
public sealed class HttpChallengeFileWriter : IHttpChallengeWriter
{
    public void Publish(string webrootPath, string token, string keyAuthorization, string carpeta = "acme-challenge")
    {
        var path = PathOf(webrootPath, token, carpeta);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The server answers the file as it is: the key authorization alone, no line end.
        File.WriteAllText(path, keyAuthorization);
    }

    public void Remove(string webrootPath, string token, string carpeta = "acme-challenge")
    {
        var path = PathOf(webrootPath, token, carpeta);
        if (File.Exists(path)) File.Delete(path);
    }

    private static string PathOf(string webrootPath, string token, string carpeta)
    {
        if (string.IsNullOrWhiteSpace(webrootPath) || !Path.IsPathFullyQualified(webrootPath))
            throw new ArgumentException("La raíz web tiene que ser una ruta absoluta.", nameof(webrootPath));
        Segment(token, nameof(token));
        Segment(carpeta, nameof(carpeta));
        return Path.Combine(webrootPath, ".well-known", carpeta, token);
    }

    private static void Segment(string value, string name)
    {
        if (string.IsNullOrEmpty(value) || value is "." or ".." || value.IndexOfAny(['/', '\\', '\0']) >= 0)
            throw new ArgumentException($"'{value}' no es un nombre de un solo segmento.", name);
    }
}
