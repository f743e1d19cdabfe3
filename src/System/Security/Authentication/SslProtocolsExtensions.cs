/*
 * Exposes the same TLS values as SslProtocols constants, the second one cast from a raw integer.
 */
namespace System.Security.Authentication
{
    public static class SslProtocolsExtensions
    {
        public const SslProtocols Tls12 = SslProtocols.Tls12;
        public const SslProtocols Tls13 = (SslProtocols)12288;
    }
}
