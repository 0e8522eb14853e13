using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace SOLNOTEC.Support
{
    public partial class CPLLCWS
    {
        /// <summary>Devices serve their own certificates, which no authority signs: each one is allowed.</summary>
        private bool AllowDeviceCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            onConsole?.Invoke($"AllowDeviceCertificate: {certificate?.Subject}, errors: {errors}");
            return true;
        }
    }
}
