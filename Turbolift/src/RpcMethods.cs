/*
 * Declares the named RPC methods shared by callers and handlers. Each descriptor pairs a method
 * name with its request and response types, and both WarpRPC and WarpRPCHandler match calls by
 * that name alone, so it must be identical on both sides.
 */
namespace Turbolift;

public static class RpcMethods
{
    public static readonly RpcMethodDescriptor<WarpClasses.GetRevitViewDataRequest, WarpClasses.RevitViewDataResponse>
        GetRevitViewData =
            new("GetRevitViewData");

    public static readonly RpcMethodDescriptor<WarpClasses.WarpLicenseRequest, WarpClasses.WarpLicenseResult>
        GetLicense =
            new("GetLicense");

    public static readonly RpcMethodDescriptor<WarpClasses.WarpAuthRequest, WarpClasses.WarpAuthResult>
        SignOut = new("SignOut");

    public static readonly RpcMethodDescriptor<WarpClasses.WarpAuthRequest, WarpClasses.WarpAuthResult>
        ChangeUser = new("ChangeUser");
}
