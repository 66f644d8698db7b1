// Stand-in for the DTM toolkit's job manager (uDTM.Common.JobManager), working for real: a job is built
// with the constructor arguments it is created with, registered by its id, executed on a worker thread,
// ended with the result it completed with (or the exception it was ended with), and can be cancelled.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace uDTM.Common.JobManager
{
    public interface IJobManager
    {
        Job CreateJob(Type jobType, params object[] arguments);

        IAsyncResult BeginJob(Guid jobId, AsyncCallback callback, object asyncState);

        object EndJobWithResult(Guid jobId);

        void CancelJob(Guid jobId);
    }

    /// <summary>A unit of work run by the job manager; it completes its operation with its result.</summary>
    public abstract class Job : IDisposable
    {
        protected AsyncOperation<object> _AsyncResult;

        protected Job(IJobManager jobManager)
        {
            JobId = Guid.NewGuid();
        }

        public Guid JobId { get; }

        protected abstract void Execute();

        protected void ThrowIfCancellationRequested() => _AsyncResult.ThrowIfCancellationRequested();

        internal AsyncOperation<object> Start(AsyncCallback callback, object asyncState)
        {
            _AsyncResult = new AsyncOperation<object>(callback, asyncState) { Id = JobId };
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Execute();
                }
                catch (Exception exception)
                {
                    _AsyncResult.HandleException(exception);
                }
            });
            return _AsyncResult;
        }

        internal AsyncOperation<object> Operation => _AsyncResult;

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing) { }
    }

    public class JobManager : IJobManager
    {
        private readonly ConcurrentDictionary<Guid, Job> _Jobs = new ConcurrentDictionary<Guid, Job>();

        public Job CreateJob(Type jobType, params object[] arguments)
        {
            Job job = (Job)Activator.CreateInstance(jobType, arguments);
            _Jobs[job.JobId] = job;
            return job;
        }

        public IAsyncResult BeginJob(Guid jobId, AsyncCallback callback, object asyncState) => _Jobs[jobId].Start(callback, asyncState);

        public object EndJobWithResult(Guid jobId)
        {
            Job job = _Jobs[jobId];
            try
            {
                return job.Operation.Wait();
            }
            finally
            {
                _Jobs.TryRemove(jobId, out _);
                job.Dispose();
            }
        }

        public void CancelJob(Guid jobId)
        {
            if (_Jobs.TryGetValue(jobId, out Job job) && job.Operation != null)
            {
                job.Operation.Cancel();
            }
        }
    }
}
