namespace Turbolift
{
  /// <summary>
  /// Command codes. Since the values are implicit, inserting or reordering members changes the
  /// numbers both sides must agree on; append at the end.
  /// </summary>
  public enum WarpCommand
  {
    NULL,
    OPENAPP,
    CLOSEAPP,
    SETDIRECTORY,
    RECEIVEDATA,
    PINGREQUEST,
    RESPONSE,
    CLOSEPIPE,
    STATUS,
    CALCULATE,
    SAVEPROJECT,
    REQUESTDATA,
    PROGRESS,
    RENDER,
    PREPROCESS,
    CANCELOPERATION,
    ENGINEREADY,
    ENGINEOPERATIONFAILED,
    ENGINEDISCONNECTED,
    ENGINEERROR,
    CALCULATEREFLECTANCES,
    OPENPROJECT,
    UPDATEPROJECT,
    ACKNOWLEDGE,
    RPC_REQUEST,
    RPC_RESPONSE,
    PINGRESPONSE,
    SHUTDOWN,
    CALCULATEDATA,
    START,
    STOP,
    END,
    RESET,
    UI_Download,
    CreateLuminaireDefinition,
    Produce_Symbol,
    Rename_Symbol,

    // Other spellings the callers use for the same commands (same value, no new number).
    // The server pipe answers a ping with REVIT_STATUSINQUIRY; the client reads it as PINGRESPONSE.
    REVIT_STATUSINQUIRY = PINGRESPONSE,
    Null = NULL,
    Status = STATUS,
    EXECUTE = OPENAPP,
    WARPDATA = RECEIVEDATA,
    RevitData = RECEIVEDATA,
    PING = PINGREQUEST,
    CLOSE = CLOSEAPP,
    OFF = CLOSEAPP,
    READY = ENGINEREADY,
    FAILED = ENGINEOPERATIONFAILED,
    DISCONNECT = ENGINEDISCONNECTED,
    ERROR = ENGINEERROR,
    AUTH_RESULT = STATUS,
    StopRequested = CANCELOPERATION,
    OpenArchive = OPENPROJECT,
    SaveArchive = SAVEPROJECT,
    PreprocessedData = PREPROCESS,
    CreateEngineInput = CALCULATEDATA,
    SendWarpDesignerDocument = CALCULATE
  }
}
