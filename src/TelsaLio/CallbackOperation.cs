/*
 * Wraps a job delegate with optional success and failed delegates. Invoke runs the job with its
 * arguments, stores the returned value for GetResult, and then tests that value. A non-bool value
 * passes when it is not null, and a bool value passes only when it is true. Invoke then calls the
 * matching delegate with the same arguments and returns its answer; with no delegate it returns
 * true on a pass and false on a failure. The classes differ only in how many arguments the job
 * takes, from none up to seven, and the Async variants await a task-returning job before the same
 * test.
 */
using System;
using System.Threading.Tasks;

namespace TelsaLio
{
    /// <summary>
    /// Job-only form: the job, success and failed delegates take no arguments.
    /// </summary>
    public class CallbackOperation<TResult>
    {
        private Func<TResult> job;
        private Func<bool> success;
        private Func<bool> failed;
        /// <summary>
        /// Holds the latest job result. It starts as default(TResult), which is 0 for int or null
        /// for string.
        /// </summary>
        private TResult _result;

        public CallbackOperation(Func<TResult> Job, Func<bool> Success = null, Func<bool> Failed = null)
        {
            _result = default(TResult);
            job = Job;
            success = Success;
            failed = Failed;
        }

        /// <summary>
        /// Returns what the most recent Invoke stored, with no record of whether that value passed
        /// the test.
        /// </summary>
        public TResult GetResult()
        {
            return _result;
        }

        virtual public bool Invoke(params object[] param)
        {
            // The value is stored before the test, so GetResult sees it even when the failed
            // delegate runs. If the job throws, _result keeps its previous value.
            TResult result = job();
            _result = result;
            // The test uses the runtime type of the value, not TResult. A null value gives a null
            // type, and a bool boxed in an object-typed result is treated as a bool.
            var type = result?.GetType();
            // Worked cases: an int 0 is not null and not a bool, so it passes, and so does an
            // empty string. Null fails. A bool passes only when its text is "True", which
            // bool.ToString returns for true.
            if ((type != typeof(bool) && result != null) || (type == typeof(bool) && (result.ToString() == "True")))
            {
                if (success != null)
                {
                    return success();
                }
                else
                    return true;
            }
            else
            {
                if (failed != null)
                {
                    return failed();
                }
                else
                    return false;
            }
        }
    }

    /// <summary>
    /// Same flow with one argument, which goes unchanged to the job and then to whichever of
    /// success or failed runs.
    /// </summary>
    public class CallbackOperation<T, TResult>
    {
        private Func<T, TResult> job;
        private Func<T, bool> success;
        private Func<T, bool> failed;
        private TResult _result;

        public CallbackOperation(Func<T, TResult> Job, Func<T, bool> Success = null, Func<T, bool> Failed = null)
        {
            _result = default(TResult);
            job = Job;
            success = Success;
            failed = Failed;
        }

        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// When the matching delegate is set, its own value is returned, so a success delegate can
        /// still make the call return false.
        /// </summary>
        virtual public bool Invoke(T t)
        {
            TResult result = job(t);
            _result = result;
            var type = result?.GetType();
            // With TResult bool?, false boxes to a bool and fails, and an empty value boxes to
            // null and fails, so only true passes.
            if ((type != typeof(bool) && result != null) || (type == typeof(bool) && (result.ToString() == "True")))
            {
                if (success != null)
                {
                    return success(t);
                }
                else
                    return true;
            }
            else
            {
                if (failed != null)
                {
                    return failed(t);
                }
                else
                    return false;
            }
        }
    }

    public class CallbackOperation<T1, T2, TResult>
    {
        private Func<T1, T2, TResult> job;
        private Func<T1, T2, bool> success;
        private Func<T1, T2, bool> failed;
        private TResult _result;

        /// <summary>
        /// Both delegates are optional. If only Failed is given, every passing result returns true.
        /// </summary>
        public CallbackOperation(Func<T1, T2, TResult> Job,
            Func<T1, T2, bool> Success = null, Func<T1, T2, bool> Failed = null)
        {
            _result = default(TResult);
            job = Job;
            success = Success;
            failed = Failed;
        }

        public TResult GetResult()
        {
            return _result;
        }

        virtual public bool Invoke(T1 t1, T2 t2)
        {
            // The job is called without a null check, so a null Job makes Invoke throw
            // NullReferenceException.
            TResult result = job(t1, t2);
            _result = result;
            var type = result?.GetType();
            if ((type != typeof(bool) && result != null) || (type == typeof(bool) && (result.ToString() == "True")))
            {
                if (success != null)
                {
                    // Both arguments reach the success delegate in the order they were passed to
                    // the job.
                    return success(t1, t2);
                }
                else
                    return true;
            }
            else
            {
                if (failed != null)
                {
                    return failed(t1, t2);
                }
                else
                    return false;
            }
        }
    }

    public class CallbackOperation<T1, T2, T3, TResult>
    {
        private Func<T1, T2, T3, TResult> job;
        private Func<T1, T2, T3, bool> success;
        private Func<T1, T2, T3, bool> failed;
        /// <summary>
        /// Each Invoke overwrites this, so after several calls GetResult reports only the last
        /// value.
        /// </summary>
        private TResult _result;

        public CallbackOperation(Func<T1, T2, T3, TResult> Job,
            Func<T1, T2, T3, bool> Success = null, Func<T1, T2, T3, bool> Failed = null)
        {
            _result = default(TResult);
            job = Job;
            success = Success;
            failed = Failed;
        }

        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Invoke is virtual, so a subclass can replace the test and the choice of delegate
        /// entirely.
        /// </summary>
        virtual public bool Invoke(T1 t1, T2 t2, T3 t3)
        {
            TResult result = job(t1, t2, t3);
            _result = result;
            var type = result?.GetType();
            // With TResult object, a job returning boxed false fails, while one returning the
            // string "False" passes, because only bool-typed values are compared as text.
            if ((type != typeof(bool) && result != null) || (type == typeof(bool) && (result.ToString() == "True")))
            {
                if (success != null)
                {
                    return success(t1, t2, t3);
                }
                else
                    return true;
            }
            else
            {
                if (failed != null)
                {
                    return failed(t1, t2, t3);
                }
                else
                    return false;
            }
        }
    }

    /// <summary>
    /// Async three-argument form: the job returns a Task, while success and failed stay
    /// synchronous.
    /// </summary>
    public class AsyncCallbackOperation<T1, T2, T3, TResult>
    {
        private Func<T1, T2, T3, Task<TResult>> job;
        private Func<T1, T2, T3, bool> success;
        private Func<T1, T2, T3, bool> failed;
        private TResult _result;

        public AsyncCallbackOperation(Func<T1, T2, T3, Task<TResult>> Job,
            Func<T1, T2, T3, bool> Success = null, Func<T1, T2, T3, bool> Failed = null)
        {
            _result = default(TResult);
            job = Job;
            success = Success;
            failed = Failed;
        }

        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// The returned task completes only after the job's task does; the test and the delegate
        /// call run after that await.
        /// </summary>
        virtual public async Task<bool> Invoke(T1 t1, T2 t2, T3 t3)
        {
            // A faulted or cancelled task rethrows here, before _result is assigned, so GetResult
            // keeps returning the earlier value.
            TResult result = await job(t1, t2, t3);
            _result = result;
            var type = result?.GetType();
            // The test applies to the awaited TResult, not to the Task, so a completed task
            // holding false still fails.
            if ((type != typeof(bool) && result != null) || (type == typeof(bool) && (result.ToString() == "True")))
            {
                if (success != null)
                {
                    return success(t1, t2, t3);
                }
                else
                    return true;
            }
            else
            {
                if (failed != null)
                {
                    return failed(t1, t2, t3);
                }
                else
                    return false;
            }
        }
    }

    /// <summary>
    /// Four-argument synchronous form; apart from the argument count it follows the job-only form.
    /// </summary>
    public class CallbackOperation<T1, T2, T3, T4, TResult>
    {
        private Func<T1, T2, T3, T4, TResult> job;
        private Func<T1, T2, T3, T4, bool> success;
        private Func<T1, T2, T3, T4, bool> failed;
        private TResult _result;

        public CallbackOperation(Func<T1, T2, T3, T4, TResult> Job,
            Func<T1, T2, T3, T4, bool> Success = null, Func<T1, T2, T3, T4, bool> Failed = null)
        {
            _result = default(TResult);
            job = Job;
            success = Success;
            failed = Failed;
        }

        public TResult GetResult()
        {
            return _result;
        }

        virtual public bool Invoke(T1 t1, T2 t2, T3 t3, T4 t4)
        {
            TResult result = job(t1, t2, t3, t4);
            _result = result;
            var type = result?.GetType();
            if ((type != typeof(bool) && result != null) || (type == typeof(bool) && (result.ToString() == "True")))
            {
                if (success != null)
                {
                    return success(t1, t2, t3, t4);
                }
                else
                    return true;
            }
            else
            {
                // A failed delegate that returns true makes Invoke return true even though the
                // job's value failed the test.
                if (failed != null)
                {
                    return failed(t1, t2, t3, t4);
                }
                else
                    return false;
            }
        }
    }

    /// <summary>
    /// Four-argument async form, awaiting the job's task before the shared test.
    /// </summary>
    public class AsyncCallbackOperation<T1, T2, T3, T4, TResult>
    {
        private Func<T1, T2, T3, T4, Task<TResult>> job;
        private Func<T1, T2, T3, T4, bool> success;
        private Func<T1, T2, T3, T4, bool> failed;
        private TResult _result;

        public AsyncCallbackOperation(Func<T1, T2, T3, T4, Task<TResult>> Job,
            Func<T1, T2, T3, T4, bool> Success = null, Func<T1, T2, T3, T4, bool> Failed = null)
        {
            _result = default(TResult);
            job = Job;
            success = Success;
            failed = Failed;
        }

        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Callers must await the returned task to learn the outcome. GetResult read earlier
        /// returns the default or the previous value.
        /// </summary>
        virtual public async Task<bool> Invoke(T1 t1, T2 t2, T3 t3, T4 t4)
        {
            TResult result = await job(t1, t2, t3, t4);
            _result = result;
            var type = result?.GetType();
            if ((type != typeof(bool) && result != null) || (type == typeof(bool) && (result.ToString() == "True")))
            {
                if (success != null)
                {
                    return success(t1, t2, t3, t4);
                }
                else
                    return true;
            }
            else
            {
                if (failed != null)
                {
                    return failed(t1, t2, t3, t4);
                }
                else
                    return false;
            }
        }
    }

    /// <summary>
    /// Five-argument synchronous form.
    /// </summary>
    public class CallbackOperation<T1, T2, T3, T4, T5, TResult>
    {
        private Func<T1, T2, T3, T4, T5, TResult> job;
        private Func<T1, T2, T3, T4, T5, bool> success;
        private Func<T1, T2, T3, T4, T5, bool> failed;
        private TResult _result;

        public CallbackOperation(Func<T1, T2, T3, T4, T5, TResult> Job,
            Func<T1, T2, T3, T4, T5, bool> Success = null, Func<T1, T2, T3, T4, T5, bool> Failed = null)
        {
            _result = default(TResult);
            job = Job;
            success = Success;
            failed = Failed;
        }

        public TResult GetResult()
        {
            return _result;
        }

        virtual public bool Invoke(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5)
        {
            TResult result = job(t1, t2, t3, t4, t5);
            _result = result;
            var type = result?.GetType();
            // With TResult int?, a value of 5 boxes to an int and passes, while an empty value
            // boxes to null and fails.
            if ((type != typeof(bool) && result != null) || (type == typeof(bool) && (result.ToString() == "True")))
            {
                if (success != null)
                {
                    return success(t1, t2, t3, t4, t5);
                }
                else
                    return true;
            }
            else
            {
                if (failed != null)
                {
                    return failed(t1, t2, t3, t4, t5);
                }
                else
                    return false;
            }
        }
    }

    /// <summary>
    /// Five-argument async form.
    /// </summary>
    public class AsyncCallbackOperation<T1, T2, T3, T4, T5, TResult>
    {
        private Func<T1, T2, T3, T4, T5, Task<TResult>> job;
        private Func<T1, T2, T3, T4, T5, bool> success;
        private Func<T1, T2, T3, T4, T5, bool> failed;
        private TResult _result;

        public AsyncCallbackOperation(Func<T1, T2, T3, T4, T5, Task<TResult>> Job,
            Func<T1, T2, T3, T4, T5, bool> Success = null, Func<T1, T2, T3, T4, T5, bool> Failed = null)
        {
            _result = default(TResult);
            job = Job;
            success = Success;
            failed = Failed;
        }

        public TResult GetResult()
        {
            return _result;
        }

        virtual public async Task<bool> Invoke(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5)
        {
            // The task is awaited without ConfigureAwait, so the rest of Invoke resumes on the
            // caller's synchronization context when one exists.
            TResult result = await job(t1, t2, t3, t4, t5);
            _result = result;
            var type = result?.GetType();
            if ((type != typeof(bool) && result != null) || (type == typeof(bool) && (result.ToString() == "True")))
            {
                if (success != null)
                {
                    return success(t1, t2, t3, t4, t5);
                }
                else
                    return true;
            }
            else
            {
                if (failed != null)
                {
                    // The failed delegate gets the original five arguments, not the result; it can
                    // read the value through GetResult, which is already set.
                    return failed(t1, t2, t3, t4, t5);
                }
                else
                    return false;
            }
        }
    }

    

    /// <summary>
    /// Six-argument synchronous form.
    /// </summary>
    public class CallbackOperation<T1, T2, T3, T4, T5, T6, TResult>
    {
        private Func<T1, T2, T3, T4, T5, T6, TResult> job;
        private Func<T1, T2, T3, T4, T5, T6, bool> success;
        private Func<T1, T2, T3, T4, T5, T6, bool> failed;
        private TResult _result;

        public CallbackOperation(Func<T1, T2, T3, T4, T5, T6, TResult> Job,
            Func<T1, T2, T3, T4, T5, T6, bool> Success = null, Func<T1, T2, T3, T4, T5, T6, bool> Failed = null)
        {
            _result = default(TResult);
            job = Job;
            success = Success;
            failed = Failed;
        }

        public TResult GetResult()
        {
            return _result;
        }

        virtual public bool Invoke(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5, T6 t6)
        {
            TResult result = job(t1, t2, t3, t4, t5, t6);
            _result = result;
            var type = result?.GetType();
            // A non-bool value type, such as a struct left at its default, always passes, because
            // boxing it never yields null.
            if ((type != typeof(bool) && result != null) || (type == typeof(bool) && (result.ToString() == "True")))
            {
                if (success != null)
                {
                    return success(t1, t2, t3, t4, t5, t6);
                }
                else
                    return true;
            }
            else
            {
                if (failed != null)
                {
                    return failed(t1, t2, t3, t4, t5, t6);
                }
                else
                    return false;
            }
        }
    }

    /// <summary>
    /// Seven-argument synchronous form, the largest argument count among these classes.
    /// </summary>
    public class CallbackOperation<T1, T2, T3, T4, T5, T6, T7, TResult>
    {
        private Func<T1, T2, T3, T4, T5, T6, T7, TResult> job;
        private Func<T1, T2, T3, T4, T5, T6, T7, bool> success;
        private Func<T1, T2, T3, T4, T5, T6, T7, bool> failed;
        private TResult _result;

        public CallbackOperation(Func<T1, T2, T3, T4, T5, T6, T7, TResult> Job,
            Func<T1, T2, T3, T4, T5, T6, T7, bool> Success = null, Func<T1, T2, T3, T4, T5, T6, T7, bool> Failed = null)
        {
            _result = default(TResult);
            job = Job;
            success = Success;
            failed = Failed;
        }

        public TResult GetResult()
        {
            return _result;
        }

        virtual public bool Invoke(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5, T6 t6, T7 t7)
        {
            // All seven arguments are passed in order, and the same values later reach success or
            // failed.
            TResult result = job(t1, t2, t3, t4, t5, t6, t7);
            _result = result;
            var type = result?.GetType();
            if ((type != typeof(bool) && result != null) || (type == typeof(bool) && (result.ToString() == "True")))
            {
                if (success != null)
                {
                    return success(t1, t2, t3, t4, t5, t6, t7);
                }
                else
                    return true;
            }
            else
            {
                if (failed != null)
                {
                    // Without a failed delegate the call returns false, which is the only way the
                    // no-delegate path reports a failed value.
                    return failed(t1, t2, t3, t4, t5, t6, t7);
                }
                else
                    return false;
            }
        }
    }
}
