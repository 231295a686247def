namespace Turbolift
{
  /// <summary>
  /// Tells the receiver how to read a payload's bytes. Append only, so existing numbers stay valid.
  /// </summary>
  public enum WarpPayloadType
  {
    NONE,
    STRING,
    BOOL,
    WARPREVITDOC,
    STATUS,
    OTHER,
    WARPDESIGNERDOC,
    EXCEPTION,
    ENGINERESULTS,
    RENDERRESULTS,
    AUTHRESULT,
    MATERIALLIST,
    AUDITRESULTS,
    AUDITCLEAR,
    ACKNOWLEDGMENTSTATUS,
    RPC,
    LICENSERESULT,

    // Other spellings the callers use for the same payload types (same value, no new number).
    NULL = NONE,
    String = STRING,
    Bool = BOOL,
    RevitDocument = WARPREVITDOC,
    WarpRevitDocument = WARPREVITDOC,
    StatusPayload = STATUS,
    WarpCommand = STATUS,
    DesignerDocument = WARPDESIGNERDOC,
    WarpDesignerDocument = WARPDESIGNERDOC,
    Exception = EXCEPTION,
    RenderingOutput = RENDERRESULTS,
    RENDERER = RENDERRESULTS,
    AuthResult = AUTHRESULT,
    AUTH_RESULT = AUTHRESULT,
    AuditResults = AUDITRESULTS,
    AUDIT = AUDITRESULTS,
    AuditClear = AUDITCLEAR,
    AUDIT_CLEAR = AUDITCLEAR,
    // The bridge tags an acknowledgment's payload (an AcknowledgmentStatus) as Status.
    Status = ACKNOWLEDGMENTSTATUS,
    RpcEnvelope = RPC,
    WarpLicenseResult = LICENSERESULT,
    LICENSE_RESULT = LICENSERESULT,
  }
}
