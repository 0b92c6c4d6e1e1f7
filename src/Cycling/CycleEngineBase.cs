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
        private volatile bool stopRequested = false;
        private volatile bool isRunning = false;
        private int detectSpanInSecs = 3;

        public event CbDelegate<Exception> EngineStopped;

        public bool IsRunning
        {
            get { return this.isRunning; }
        }

        public int DetectSpanInSecs
        {
            get { return this.detectSpanInSecs; }
            set { this.detectSpanInSecs = value; }
        }

        public virtual void Start()
        {
            this.stopRequested = false;
            this.isRunning = true;
            Thread worker = new Thread(new ThreadStart(this.Run));
            worker.IsBackground = true;
            worker.Start();
        }

        public virtual void Stop()
        {
            this.stopRequested = true;
        }

        /// <summary>
        /// One detection; returns false to end the cycle.
        /// </summary>
        protected abstract bool DoDetect();

        private void Run()
        {
            Exception error = null;
            try
            {
                while (!this.stopRequested && this.DoDetect())
                {
                    if (this.detectSpanInSecs > 0)
                        Thread.Sleep(this.detectSpanInSecs * 1000);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            this.isRunning = false;
            if (this.EngineStopped != null)
                this.EngineStopped(error);
        }
    }
}
