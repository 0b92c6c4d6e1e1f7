namespace UpdateService
{
    using Licensing;

    /// <summary>
    /// The licence gate that TcpPassiveServer consults before it accepts.
    /// </summary>
    internal sealed class UpdateChecker
    {
        public void BeginChecking(string address)
        {
            ServerLimits.Validate();
        }

        public bool IsRunning()
        {
            return ServerLimits.IsLicensed();
        }
    }
}
