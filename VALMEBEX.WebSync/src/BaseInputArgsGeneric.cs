namespace VALMEBEX.WebSync
{
  /// <summary>
  /// A base definition of all input arguments for a publish, subscribe or other action.
  /// </summary>
  /// <typeparam name="TComplete">The <see cref="BaseCompleteArgs"/> derived type to capture completion result.</typeparam>
  /// <typeparam name="TFailure">The <see cref="BaseFailureArgs"/> derived type to capture an error result.</typeparam>
  /// <typeparam name="TSuccess">The <see cref="BaseSuccessArgs"/> derived type to capture a success result.</typeparam>
  public abstract class BaseInputArgsGeneric<TComplete, TFailure, TSuccess> : BaseInputArgs
    where TComplete : BaseCompleteArgs
    where TFailure : BaseFailureArgs
    where TSuccess : BaseSuccessArgs
  {
    /// <summary>
    /// The method to invoke when an action is complete without error (the request ultimately ended in an error or success notification).
    /// If you only have one complete callback and wish to distinguish whether it succeeded or failed, you can access <see cref="BaseArgs.Error"/>.
    /// </summary>
    public SingleAction<TComplete> OnComplete { get; set; }

    /// <summary>
    /// The method to invoke when the action completes in an error. See the documentation on <see cref="OnSuccess"/> for further usage.
    /// </summary>
    public SingleAction<TFailure> OnFailure { get; set; }

    /// <summary>
    /// The method to invoke when the action completes in success. If you expect to have many calls, and can ignore some without issue,
    /// consider using this over <see cref="OnComplete"/> to help speed up your application by not needing to process so many messages.
    /// </summary>
    public SingleAction<TSuccess> OnSuccess { get; set; }
  }
}
