namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// States of a target configuration update, as the system configuration handler reports them
    /// from the target's replies; SystemProgramming.ConfigTransferStateLookup describes each.
    /// </summary>
    public enum ConfigurationUpdateState
    {
        Unknown = 0,
        Negotiating,
        ApprovedTransfer,
        Rejected,
        TransferringRaw,
        TransferredRaw,
        Processing,
        InvalidTemplate,
        UpdateInProgress,
        GeneratingRoutingConfig,
        GeneratingRoutingConfigAct,
        GeneratingRoutingConfigDirectly,
        UpdatedNoBuild,
        UpdatedWithBuild,
        UpdatedWithBuildRequest,
        RebootPendingUpdated,
        UpdateFailed
    }
}
