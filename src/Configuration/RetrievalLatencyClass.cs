namespace Dravonix.Sdk.ObjectStorage.Configuration;

/// <summary>
/// Configuration and validation types for the ObjectStorage SDK section
/// (<c>Dravonix:Sdk:ObjectStorage</c>). Local-only v1 realization vocabulary;
/// same-site/cross-node multi-provider remains Design-Candidate.
/// </summary>
public enum RetrievalLatencyClass { Immediate = 0, MinutesToHours = 1 }
