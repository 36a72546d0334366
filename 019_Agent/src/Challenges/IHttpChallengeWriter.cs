namespace Agent.Challenges;

/// <summary>Publishes and removes HTTP challenge files under a web root.</summary>
public interface IHttpChallengeWriter
{
    /// <summary>
    /// Both methods default carpeta to the same folder, so calls that omit it stay paired.
    /// </summary>
    void Publish(string webrootPath, string token, string keyAuthorization, string carpeta = "acme-challenge");

    void Remove(string webrootPath, string token, string carpeta = "acme-challenge");
}
