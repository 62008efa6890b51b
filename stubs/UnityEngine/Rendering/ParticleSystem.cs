// Stand-in for Unity's UnityEngine.ParticleSystem: counts the particles Emit made and whether it plays; simulates and draws nothing.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        bool playing;
        int count;

        public bool isPlaying => playing;
        // Particles made since the last Clear (they live until cleared here).
        public int particleCount => count;

        public void Emit(int count) => this.count += Mathf.Max(0, count);
        public void Play(bool withChildren = true) => Each(withChildren, p => p.playing = true);
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) =>
            Each(withChildren, p => { p.playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.count = 0; });
        public void Clear(bool withChildren = true) => Each(withChildren, p => p.count = 0);

        void Each(bool withChildren, System.Action<ParticleSystem> act)
        {
            if (!withChildren) { act(this); return; }
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) act(p);
        }
    }
}
