namespace Telronex.Core.Auth;

/// <summary>Social sign-in providers of the browser pairing (sent lowercase).</summary>
public enum Provider
{
    Google,
    Apple,
    Microsoft,
    Amazon,
}

/// <summary>Outcome of an e-mail + password sign-in.</summary>
public enum LoginStatus
{
    Ok,
    /// <summary>The account asks for a code e-mailed to it.</summary>
    NeedsEmailCode,
    BadCredentials,
    /// <summary>The server could not be reached.</summary>
    Network,
    Failed,
}
