/*
 * Exposes TLS values as SecurityProtocolType constants, the second one cast from a raw integer.
 */
namespace System.Net
{
    public static class SecurityProtocolTypeExtensions
    {
        public const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
        public const SecurityProtocolType Tls13 = (SecurityProtocolType)12288;
    }
}
