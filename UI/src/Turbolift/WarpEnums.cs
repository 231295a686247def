/*
 * Lists the numbers that the pipe contracts exchange: which command is sent, which component it
 * targets, how its payload bytes are typed, and which status is broadcast.
 */
namespace Turbolift
{
    /// <summary>
    /// NULL is 0, so a command field that was never set holds NULL.
    /// </summary>
    public enum WarpCommand
    {
        NULL = 0,
        OPENAPP = 1,
        CLOSEAPP = 2,
        SETDIRECTORY = 3,
        RECEIVEDATA = 4,
        PINGREQUEST = 5,
        RESPONSE = 6,
        CLOSEPIPE = 7,
        STATUS = 8,
        CALCULATE = 9,
        SAVEPROJECT = 10,
        REQUESTDATA = 11,
        PROGRESS = 12,
        RENDER = 13,
        PREPROCESS = 14,
        CANCELOPERATION = 15,
        ENGINEREADY = 16,
        ENGINEOPERATIONFAILED = 17,
        ENGINEDISCONNECTED = 18,
        ENGINEERROR = 19,
        CALCULATEREFLECTANCES = 20,
        OPENPROJECT = 21,
        UPDATEPROJECT = 22,
        ACKNOWLEDGE = 23,
        RPC_REQUEST = 24,
        RPC_RESPONSE = 25
    }

    /// <summary>
    /// BRIDGE is 0, the same as the default target of SendCommandAsync and the value of an unset
    /// field.
    /// </summary>
    public enum WarpComponent
    {
        BRIDGE = 0,
        VIEWER = 1,
        DESIGNER = 2,
        REVIT = 3,
        ALL = 4,
        ENGINE = 5
    }

    /// <summary>
    /// NONE (0) is the default payload type and goes with the null default payload in both
    /// SendCommand signatures that take a WarpCommand.
    /// </summary>
    public enum WarpPayloadType
    {
        NONE = 0,
        STRING = 1,
        BOOL = 2,
        WARPREVITDOC = 3,
        STATUS = 4,
        OTHER = 5,
        WARPDESIGNERDOC = 6,
        EXCEPTION = 7,
        ENGINERESULTS = 8,
        RENDERRESULTS = 9,
        AUTHRESULT = 10,
        MATERIALLIST = 11,
        AUDITRESULTS = 12,
        AUDITCLEAR = 13,
        ACKNOWLEDGMENTSTATUS = 14,
        RPC = 15,
        LICENSERESULT = 16
    }

    /// <summary>
    /// CLOSED is 0, so an unset status reads as closed.
    /// </summary>
    public enum WarpStatus
    {
        CLOSED = 0,
        OPEN = 1,
        BUSY = 2,
        READY = 3
    }
}
