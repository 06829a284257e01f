/*
 * States a stream can be in, numbered zero upward in declaration order.
 */
namespace KeyHoleDataModel
{
    public enum StreamState
    {
        SignedOut,
        Idle,
        Connecting,
        Open,
        WaitingForApproval,
        Failed
    }
}
