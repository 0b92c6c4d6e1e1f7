/*
 * Runs an EngineActor's detection as each cycle's work: DoDetect calls its Detect and returns that
 * result unchanged.
 */
namespace Detection
{
    using Actors;
    
    internal sealed class EngineActorDetector : Cycling.CycleEngineBase
    {
        public EngineActorDetector(EngineActor _engineActor)
        {
            this.engineActor = _engineActor;
        }

        protected override bool DoDetect()
        {
            return this.engineActor.Detect();
        }

        private EngineActor engineActor;
    }
}
