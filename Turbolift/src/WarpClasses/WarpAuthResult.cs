/*
 * Result of an authentication call such as SignOut or ChangeUser: a token, status and message,
 * plus the user's name, email, id and logged-in flag.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpAuthResult
{
    [ProtoMember(1)]
    public string Token { get; set; }

    [ProtoMember(2)]
    public string Message { get; set; }

    [ProtoMember(3)]
    public AuthStatus Status { get; set; }

    [ProtoMember(4)]
    public string UserName { get; set; }

    [ProtoMember(5)]
    public string UserEmail { get; set; }

    [ProtoMember(6)]
    public string UserId { get; set; }

    [ProtoMember(7)]
    public bool LoggedIn { get; set; }
}
