namespace Telronex.Core.Billing;

/// <summary>Outcome of completing an App Store purchase.</summary>
public enum IapResult
{
    /// <summary>The backend applied the purchase.</summary>
    Applied,
    /// <summary>Not applied yet (deferred, or the backend / Apple is flaking): check again later.</summary>
    Later,
    /// <summary>Definitively refused.</summary>
    Refused,
}
