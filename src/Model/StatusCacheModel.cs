namespace Obrotro.UpdateServices.UpdateAgent.Model
{
    public enum MachineScheduleState
    {
        Succeeded,
        Failed,
        ValidationError
    }

    /// <summary>
    /// A status report that the controller did not take, kept for a later tick.
    /// </summary>
    public class StatusCacheModel
    {
        public string UpgradeId { get; set; }

        public MachineScheduleState MachineScheduleState { get; set; }

        public string StatusMessage { get; set; }

        public int RetryCount { get; set; }
    }
}
