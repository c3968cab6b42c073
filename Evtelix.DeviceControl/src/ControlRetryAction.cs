namespace DeviceControl.Contracts
{
    /// <summary>
    /// What the device-control client does after a failed hub call.
    /// </summary>
    public enum ControlRetryAction
    {
        Retry,
        WaitForRevision,
        WaitForConnection,
        Reconnect,
    }
}
