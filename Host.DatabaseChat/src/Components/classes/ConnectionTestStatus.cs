/*
 * Eleven status values, Happy through Nottested, numbered zero to ten by declaration order.
 */
namespace Host.DatabaseChat.Components.classes
{
    public enum ConnectionTestStatus
    {
        Happy,
        Funny,
        Sad,
        Angry,
        Thinking,
        Surprised,
        Cool,
        Love,
        Approval,
        Failure,
        Nottested
    }
}
