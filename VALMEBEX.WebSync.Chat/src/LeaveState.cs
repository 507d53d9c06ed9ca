/*
 * Records the outcome of an unbind step and an unsubscribe step, each as a success flag plus the
 * argument object from the latest report. The two steps are tracked independently and may be
 * updated in any order.
 */
namespace VALMEBEX.WebSync.Chat
{
    internal class LeaveState
    {
        public LeaveState()
        {
        }

        /// <summary>
        /// Both flags start false, so a step that has not been reported yet reads as failed.
        /// </summary>
        public bool UnbindSuccess { get; private set; }
        public bool UnsubscribeSuccess { get; private set; }

        public UnbindSuccessArgs UnbindSuccessArgs { get; private set; }
        public UnbindFailureArgs UnbindFailureArgs { get; private set; }
        public UnsubscribeSuccessArgs UnsubscribeSuccessArgs { get; private set; }
        public UnsubscribeFailureArgs UnsubscribeFailureArgs { get; private set; }

        public void UpdateUnbindSuccess(UnbindSuccessArgs unbindSuccessArgs)
        {
            UnbindSuccess = true;
            UnbindSuccessArgs = unbindSuccessArgs;
        }

        public void UpdateUnbindFailure(UnbindFailureArgs unbindFailureArgs)
        {
            UnbindSuccess = false;
            UnbindFailureArgs = unbindFailureArgs;
        }

        public void UpdateUnsubscribeSuccess(UnsubscribeSuccessArgs unsubscribeSuccessArgs)
        {
            UnsubscribeSuccess = true;
            UnsubscribeSuccessArgs = unsubscribeSuccessArgs;
        }

        public void UpdateUnsubscribeFailure(UnsubscribeFailureArgs unsubscribeFailureArgs)
        {
            // An earlier UnsubscribeSuccessArgs stays set after a failure, so test
            // UnsubscribeSuccess before choosing which args property to read.
            UnsubscribeSuccess = false;
            UnsubscribeFailureArgs = unsubscribeFailureArgs;
        }
    }
}
