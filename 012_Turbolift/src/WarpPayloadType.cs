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
  }
}
