// Stand-in for the Pixiv VRoid SDK namespaces that the project imports without using a type from them.
namespace Pixiv.VroidSdk.Gateway.Web
{
    internal static class WebGatewayNamespace { }
}
