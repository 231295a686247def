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
    RPC_RESPONSE
  }
}
