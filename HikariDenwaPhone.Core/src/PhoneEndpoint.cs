/*
 * Lists the states a call and the server registration can be in.
 */
namespace HikariDenwaPhone.Core;

public enum PhoneCallState
{
    Idle,
    Dialing,
    Ringing,
    Incoming,
    Answering,
    InCall,
    Ending,
}

public enum RegistrationState
{
    Disconnected,
    Registering,
    Registered,
    Failed,
    Disconnecting,
}
