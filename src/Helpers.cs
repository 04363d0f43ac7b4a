namespace Helpers;

/// <summary>
/// Lets a long task be cancelled between its steps.
/// </summary>
public interface ICancellation
{
    void Cancel();

    /// <summary>
    /// Runs the action given to Create once Cancel has been called.
    /// </summary>
    void Check();

    static ICancellation Create(Action onCancelled) => new ClassCancellation(onCancelled);

    private class ClassCancellation(Action onCancelled) : Object, ICancellation
    {
        private readonly Action _OnCancelled = onCancelled;
        private volatile bool _Cancelled;

        public void Cancel() => _Cancelled = true;

        public void Check()
        {
            if (_Cancelled)
            {
                _OnCancelled();
            }
        }
    }
}
