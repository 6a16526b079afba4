namespace Torritix.DataVault.SybeFen
{
    /// <summary>
    /// Describe the types of a sub-agents
    /// </summary>
    public enum SubAgentType
    {
        /// <summary>
        /// Instrumentation Sub-Agent Type
        /// </summary>
        InstrumentationSubAgent = 1,
        /// <summary>
        /// Analytics Sub-Agent Type
        /// </summary>
        AnalyticsSubAgent = 2,
        /// <summary>
        /// Transmission Sub-Agent Type
        /// </summary>
        TransmissionSubAgent = 3

    }

}
