/*
 * Runs a caller-supplied action on items from a concurrent queue on one dedicated background
 * thread. Enqueue adds an item, signals an auto-reset event and starts the thread on first use
 * unless the constructor already did. The thread loop dequeues and runs the action and routes
 * failures to an optional handler; when it finds the queue empty it calls an optional pause
 * callback and blocks on the event. Callers and the thread share volatile flags: RequestStop and
 * Dispose raise the exit or disposed flag and signal the event so a blocked loop wakes and leaves.
 */
using System;
using System.Threading;
using Telrabex.SharpEngine.Utilities;

// ReSharper disable once InconsistentNaming
internal class BackgroundQueue<T> : IDisposable where T : class
{
    private static readonly string ClassName = typeof(BackgroundQueue<T>).FullName;

    private readonly int _timeoutMiliseconds;
    private Action<T> _operation;
    private Action<T, Exception> _onException;
    private Action _onDelayedPause;

    private readonly Thread _thread;
    private readonly AutoResetEvent _actionCallEvent = new AutoResetEvent(false);

    private readonly System.Collections.Concurrent.ConcurrentQueue<T> _queue = new System.Collections.Concurrent.ConcurrentQueue<T>();

    private volatile bool _hasExit;
    private volatile bool _isRunning;
    private volatile bool _isStarting;
    private volatile bool _isDisposed;

    private volatile bool _isRunActionCalled;

    public bool IsRunning => _isRunning;
    public bool IsStarting => _isStarting;
    public bool IsDisposed => _isDisposed;

    /// <summary>
    /// Counts the item whose action is running, which has left the queue but is not finished, so 2
    /// queued plus one in progress reports 3.
    /// </summary>
    public int PendingCount => _queue.Count + (_isRunActionCalled ? 1 : 0);

    public BackgroundQueue(Action<T> operation, Action<T, Exception> onException = null, Action onDelayedPause = null, bool runImmediately = false, int timeoutMiliseconds = 0, string threadName = null)
    {
        ArgumentNullException.ThrowIfNull(operation, nameof(operation));

        _timeoutMiliseconds = timeoutMiliseconds;

        _operation    = operation;
        _onException  = onException;
        _onDelayedPause = onDelayedPause;

        // A background thread does not keep the process alive; it is only created here and is
        // started by StartIfStopped, now when runImmediately is set or else on the first Enqueue.
        _thread = new Thread(CallOperationFunction) 
        { 
            IsBackground = true 
        };

        if (threadName != null)
            _thread.Name = threadName;

        if (runImmediately)
            StartIfStopped();
    }

    ~BackgroundQueue()
    {
        Dispose(false);
    }

    /// <summary>
    /// Enqueues a new item to a queue that is processed by the background thread.
    /// Note that this is an asynchronous process and this method always returns immediately.
    /// </summary>
    public void Enqueue(T item)
    {
        if (IsDisposed)
            throw new ObjectDisposedException(ClassName);

        // Enqueue atomic item
        _queue.Enqueue(item);  
        // Wakes a thread blocked in WaitOne so it sees the new item; several sets before a wait
        // collapse into one signal.
        _actionCallEvent.Set();

        if (!_isRunning)
            StartIfStopped();
    }

    // Make sure the background thread is started
    private void StartIfStopped()
    {
        if (_isStarting || _isRunning)
            return;

        if (_hasExit || IsDisposed)
            throw new Exception($"{ClassName}    operation was not started because it was disposed.");

        // Raised before Thread.Start and cleared by the thread itself, so calls in between return
        // early at the check above.
        _isStarting = true;

        _thread.Start();
    }

    // Thread main loop.
    private void CallOperationFunction()
    {
        _isRunning = true;
        _isStarting = false;

        if (_operation == null)
            return;

        // Dispose nulls _operation, so the loop keeps this local copy and does not invoke a null
        // field after disposal.
        var localAction = _operation;

        while (!_hasExit && !_isDisposed)
        {
            try
            {
                T item;
                if (_queue.TryDequeue(out item))
                {
                    try
                    {
                        // Lets PendingCount include the dequeued item; the finally clears it even
                        // when the action throws.
                        _isRunActionCalled = true;
                        localAction(item);
                    }
                    catch (Exception ex)
                    {
                        if (_onException != null)
                        {
                            try
                            {
                                // A failing action does not end the loop; the exception goes to
                                // the handler with its item, and a failure of the handler itself
                                // is only logged.
                                _onException(item, ex);
                            }
                            catch (Exception ex2)
                            {
                                Log.Error?.Write(ClassName, "CallOperationFunction - call onException function - ERROR", ex2);
                            }
                        }
                    }
                    finally
                    {
                        _isRunActionCalled = false;
                    }
                }
                else
                {
                    // Runs whenever a dequeue finds the queue empty, which can be more than once
                    // between items when a leftover signal wakes the thread with nothing queued.
                    if (_onDelayedPause != null)
                    {
                        try
                        {
                            _onDelayedPause();
                        }
                        catch (Exception ex2)
                        {
                            Log.Error?.Write(ClassName, "CallOperationFunction - call onDelayedPause function - ERROR", ex2);
                        }
                    }

                    T tmpItem;
                    // do the event wait only if the queue is empty
                    // Enqueue operation will set the wait event so that the thread can continue
                    if (!_queue.TryPeek(out tmpItem) && !_hasExit && !_isDisposed)
                        _actionCallEvent.WaitOne();
                }

                Thread.Yield(); // Free the CPU
            }
            catch (Exception ex)
            {
                Log.Error?.Write(ClassName, "CallOperationFunction ERROR; _timeoutMiliseconds: " + _timeoutMiliseconds.ToString(), ex);
            }
        }

        // ReSharper disable once RedundantAssignment
        _isRunning = false;
        _hasExit = false;
    }

    /// <summary>
    /// Requests the background thread to exit.
    /// </summary>
    public void RequestStop()
    {
        // Returns without signalling when the thread never started, has ended, or a stop was
        // already requested.
        if (!_thread.IsAlive || _hasExit || !_isRunning)
            return;

        _hasExit = true;
        _actionCallEvent.Set();
    }

    public void Dispose()
    {
        Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        // Explicit disposal stops through RequestStop, which also signals the event; the finalizer
        // path only raises the exit flag.
        if (disposing)
        {
            RequestStop();
        }
        else
        {
            _hasExit = true;
        }

        try
        {
            // Any exception from disposing the event is ignored; afterwards Enqueue throws
            // ObjectDisposedException because the disposed flag is set below.
            _actionCallEvent.Dispose();
        }
        catch{ }

        _operation = null;
        _onException = null;
        _onDelayedPause = null;

        _isDisposed = true;
    }
}
