namespace Cycling
{
    using Services;
    using StriveEngine;
    using System;
    using System.Threading;

    /// <summary>
    /// Runs DoDetect again and again on a background thread, DetectSpanInSecs seconds apart, until
    /// Stop is called or DoDetect returns false; then EngineStopped fires.
    /// </summary>
    internal abstract class CycleEngineBase : IServiceRunner
    {
        // Each Start makes a new run; Stop, or a later Start, ends the run before it.
        private volatile object currentRun = null;
        private int detectSpanInSecs = 3;

        public event CbDelegate<Exception> EngineStopped;

        public bool IsRunning
        {
            get { return this.currentRun != null; }
        }

        public int DetectSpanInSecs
        {
            get { return this.detectSpanInSecs; }
            set { this.detectSpanInSecs = value; }
        }

        public virtual void Start()
        {
            object run = new object();
            this.currentRun = run;
            Thread worker = new Thread(delegate () { this.Run(run); });
            worker.IsBackground = true;
            worker.Start();
        }

        public virtual void Stop()
        {
            this.currentRun = null;
        }

        /// <summary>
        /// One detection; returns false to end the cycle.
        /// </summary>
        protected abstract bool DoDetect();

        private void Run(object run)
        {
            Exception error = null;
            try
            {
                while (this.currentRun == run && this.DoDetect())
                {
                    if (this.detectSpanInSecs > 0)
                        Thread.Sleep(this.detectSpanInSecs * 1000);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            Interlocked.CompareExchange(ref this.currentRun, null, run);
            if (this.EngineStopped != null)
                this.EngineStopped(error);
        }
    }
}
