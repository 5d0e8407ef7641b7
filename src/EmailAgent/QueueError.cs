/*
 * Queue status codes: QM_SUCCESS is 0, and the rest are numbered 1–6 in order.
 */
namespace Evneno.EmailAgent
{
    internal enum QueueError
    {
        QM_SUCCESS=0,
        QM_ERROR,
        QM_FAILURE,
        QM_RECEIVED,
        QM_SYSTEM,
        QM_DEBUG,
        QM_SUCCESSPOP3
    }
}
