namespace VALMEBEX.WebSync
{
    /**
     * This callback delegate is used to backoff retry attempts.
    **/
    public delegate int RetryBackoffCallback(BackoffArgs args);
}
