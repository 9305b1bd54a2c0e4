namespace Telronex.Core.Session;

/// <summary>Where the session token is kept (keyring, file, memory).</summary>
public interface ISecretStore
{
    /// <summary>The saved token, or null.</summary>
    string? Load();

    /// <summary>
    /// Session calls Save on sign-in and Clear on sign-out.
    /// </summary>
    void Save(string token);

    void Clear();
}

/// <summary>One token per remembered account, by account id.</summary>
public interface IAccountSecrets
{
    string? Load(string id);

    /// <summary>False when there is nowhere to keep it (no keyring).</summary>
    bool Save(string id, string token);

    void Remove(string id);
}
