/*
 * Records the outcome of a bind step and a subscribe step, each as a success flag plus the
 * argument object from the latest report. The two steps are tracked independently and may be
 * updated in any order.
 */
namespace VALMEBEX.WebSync.Chat
{
    internal class JoinState
    {
        public JoinState()
        {
        }

        /// <summary>
        /// Both flags start false, so a step that has not been reported yet reads as failed.
        /// </summary>
        public bool BindSuccess { get; private set; }
        public bool SubscribeSuccess { get; private set; }

        public BindSuccessArgs BindSuccessArgs { get; private set; }
        public BindFailureArgs BindFailureArgs { get; private set; }
        public SubscribeSuccessArgs SubscribeSuccessArgs { get; private set; }
        public SubscribeFailureArgs SubscribeFailureArgs { get; private set; }

        public void UpdateBindSuccess(BindSuccessArgs bindSuccessArgs)
        {
            BindSuccess = true;
            BindSuccessArgs = bindSuccessArgs;
        }

        public void UpdateBindFailure(BindFailureArgs bindFailureArgs)
        {
            // Setting the flag false does not clear BindSuccessArgs, so check BindSuccess before
            // choosing which args property to read.
            BindSuccess = false;
            BindFailureArgs = bindFailureArgs;
        }

        public void UpdateSubscribeSuccess(SubscribeSuccessArgs subscribeSuccessArgs)
        {
            SubscribeSuccess = true;
            SubscribeSuccessArgs = subscribeSuccessArgs;
        }

        public void UpdateSubscribeFailure(SubscribeFailureArgs subscribeFailureArgs)
        {
            SubscribeSuccess = false;
            SubscribeFailureArgs = subscribeFailureArgs;
        }
    }
}
