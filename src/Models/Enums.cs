namespace JallaTec.Models;

/// <summary>The owner's rule for answering a contact's location requests.</summary>
public enum ContactPolicy
{
    AskEachTime,
    AlwaysAllow,
    Family,
    /// <summary>Shown to the owner as "Always deny".</summary>
    Block,
}

public enum PingDirection { Sent, Received }

public enum PingStatus
{
    Pending,
    Scheduled,
    Failed,
    /// <summary>A received request waiting for the owner's answer.</summary>
    Incoming,
    AutoApproved,
    /// <summary>The peer replied with a location.</summary>
    Located,
    /// <summary>The peer declined to share.</summary>
    Denied,
    /// <summary>The owner answered a received request with the location.</summary>
    Approved,
    /// <summary>The owner declined a received request.</summary>
    Declined,
}

public enum AppThemePreference { System, Light, Dark }
