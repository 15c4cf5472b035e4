namespace Dravonix.Sdk.ObjectStorage
{
    /// <summary>Resolution mode for storage scope (shared fallback vs tenant store binding).</summary>
    public enum TenantResolution
    {
        /// <summary>Path bucket name only; tenant = deterministic shared GUID (or env override when configured).</summary>
        Shared,

        /// <summary>Path tenant id with optional logical-region suffix (<c>tenant@region</c>) for policy/provider ranking.</summary>
        TenantStore
    }

    /// <summary>Host workflow mode: loopback/lab admission vs authenticated shared storage.</summary>
    public enum WorkflowMode
    {
        /// <summary>
        /// LoopbackLab is member zero, so default(WorkflowMode) is LoopbackLab.
        /// StorageScope.Workflow is nullable, which keeps "unknown" distinct from lab.
        /// </summary>
        LoopbackLab,

        SharedProduction
    }
}
