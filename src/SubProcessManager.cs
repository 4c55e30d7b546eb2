/*
 * Base for the job managers that ProcessManager drives: it holds the owning ProcessManager and
 * offers started, update, finished and failed events, raised through protected On methods for
 * subclasses. Pause, resume and cancel here only set request flags and report false.
 * ProcessManager reads the public ShouldCancel after the work returns to decide whether the job
 * was canceled.
 */
using SharedLib.Data.WebHelper;
using Util;

namespace SolviLix.AppManagement
{
    public class SubProcessManager
    {
        protected readonly ProcessManager ProcessManager;

        public event EventHandler<HelperProcessStatus>? ProcessStarted;
        public event EventHandler<HelperProcessStatus>? ProcessUpdate;
        public event EventHandler<HelperProcessStatus>? ProcessFinished;
        public event EventHandler<HelperProcessStatus>? ProcessFailed;
    
        protected bool IsPaused;
        protected bool ShouldPause;
        
        protected bool IsCanceled;
        /// <summary>
        /// Public because ProcessManager checks it after the blocking call returns, to mark the job
        /// Canceled.
        /// </summary>
        public bool ShouldCancel;
        
        protected SubProcessManager(ProcessManager processManager)
        {
            ProcessManager = processManager;
        }

        protected virtual void OnProcessStarted(HelperProcessStatus e)
        {
            ProcessStarted?.Invoke(this, e);
        }

        protected virtual void OnProcessFinished(HelperProcessStatus e)
        {
            ProcessFinished?.Invoke(this, e);
        }

        protected virtual void OnProcessUpdate(HelperProcessStatus e)
        {
            ProcessUpdate?.Invoke(this, e);
        }
        
        protected virtual void OnProcessFailed(HelperProcessStatus e)
        {
            ProcessFailed?.Invoke(this, e);
        }

        public virtual bool Resume()
        {
            ShouldPause = false;
            return false;
        }

        public virtual bool CanBePaused()
        {
            return false;
        }

        /// <summary>
        /// PauseActiveProcess returns this value, so with the base version a pause request sets
        /// ShouldPause but reports false.
        /// </summary>
        public virtual bool Pause()
        {
            ShouldPause = true;
            return false;
        }
        
        public virtual bool CanBeCanceled()
        {
            return false;
        }

        public virtual bool Cancel()
        {
            ShouldCancel = true;
            return false;
        }
    }
}
