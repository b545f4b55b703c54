/*
 * Signature check result; Undefined is the zero default, neither allowed nor denied.
 */
namespace Recar2.Protection
{
    public enum SignaturePermission
    {
        Undefined,
        Allow,
        Deny
    }
}
