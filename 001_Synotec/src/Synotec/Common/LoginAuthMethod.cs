/*
 * Ways a sign-in can proceed, including direct, OIDC and web-form flows.
 */
namespace Synotec.Common
{
    public enum LoginAuthMethod
    {
        Direct,
        Oidc,
        WebForm,
        TypeSelect
    }
}
