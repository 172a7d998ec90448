// Stand-in for DOTween (DG.Tweening): the scale tween and its settings that the project calls.
// Not DOTween: a plain version that runs its tweens on the frame loop, linearly.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public enum LoopType { Restart, Yoyo }

    public class Tweener
    {
        internal Transform target;
        internal Vector3 from, to, endValue;
        internal float duration, elapsed;
        internal bool relative, started, paused;
        internal int loops = 1;
        internal LoopType loopType;

        /// <summary>The end becomes the start plus the end value.</summary>
        public Tweener SetRelative(bool isRelative = true)
        {
            relative = isRelative;
            return this;
        }

        /// <summary>-1 loops without end; Yoyo goes there and back, one way each loop.</summary>
        public Tweener SetLoops(int loops, LoopType loopType)
        {
            this.loops = loops;
            this.loopType = loopType;
            return this;
        }

        /// <summary>Moves the tween on; false once it is complete.</summary>
        internal bool Update(float deltaTime)
        {
            if (!target) return false;
            if (!started)
            {
                started = true;
                from = target.localScale;
                to = relative ? from + endValue : endValue;
            }
            elapsed += deltaTime;
            int loop = (int)(elapsed / duration);
            float part = elapsed / duration - loop;
            bool complete = loops >= 0 && loop >= System.Math.Max(loops, 1);
            if (complete)
            {
                loop = System.Math.Max(loops, 1) - 1;
                part = 1f;
            }
            if (loopType == LoopType.Yoyo && loop % 2 == 1) part = 1f - part;
            target.localScale = Vector3.Lerp(from, to, part);
            return !complete;
        }
    }

    internal class TweenRunner : MonoBehaviour
    {
        static TweenRunner instance;
        internal readonly List<Tweener> tweens = new List<Tweener>();

        internal static TweenRunner Instance
        {
            get
            {
                if (!instance) instance = new GameObject("[DOTween]").AddComponent<TweenRunner>();
                return instance;
            }
        }

        void Update()
        {
            tweens.RemoveAll(t => !t.paused && !t.Update(Time.deltaTime));
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            var t = new Tweener { target = target, endValue = endValue, duration = duration };
            TweenRunner.Instance.tweens.Add(t);
            return t;
        }

        /// <summary>Stops the target's tweens where they are; returns how many.</summary>
        public static int DOPause(this Transform target)
        {
            var paused = TweenRunner.Instance.tweens.FindAll(t => t.target == target && !t.paused);
            paused.ForEach(t => t.paused = true);
            return paused.Count;
        }
    }
}
