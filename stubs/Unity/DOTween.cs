// Stand-in for the DOTween asset (DG.Tweening): DOMove moves a transform linearly in the engine's frame loop.
using UnityEngine;

namespace DG.Tweening
{
    public class Tweener
    {
        private readonly Transform target;
        private readonly Vector3 from;
        private readonly Vector3 to;
        private readonly float duration;
        private readonly bool snapping;
        private float elapsed;

        internal Tweener(Transform target, Vector3 to, float duration, bool snapping)
        {
            this.target = target;
            from = target.position;
            this.to = to;
            this.duration = duration;
            this.snapping = snapping;
        }

        internal bool Step(float dt)
        {
            elapsed += dt;
            float t = duration > 0 ? Mathf.Clamp01(elapsed / duration) : 1f;
            Vector3 p = Vector3.Lerp(from, to, t);
            if (snapping) p = new Vector3(Mathf.Round(p.x), Mathf.Round(p.y), Mathf.Round(p.z));
            target.position = p;
            return t >= 1f;
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            var tween = new Tweener(target, endValue, duration, snapping);
            // This stub keeps one move per transform and moves linearly, while DOTween runs tweens
            // side by side and eases with OutQuad by default.
            Engine.tweens[target] = tween;
            return tween;
        }
    }
}
