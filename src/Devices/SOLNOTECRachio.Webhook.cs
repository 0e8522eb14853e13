namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECRachio
    {
        /// <summary>The webhook port is taken: startWebhook then falls back to polling.</summary>
        private void webhookDuplicate(int port)
        {
            onConsole?.Invoke($"webhookDuplicate(), port:{port} is already in use, polling instead");
            setUsesWebhooks(false);
        }
    }
}
