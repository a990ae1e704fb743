// Stand-in for UnityEngine's Animator and AnimationClip: state names and parameters only; Play switches the current clip at once.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;
        public AnimationClip clip => m_Clip;
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, AnimationClip> m_clips = new Dictionary<string, AnimationClip>();
        private string m_state;
        private string m_transitionTo;
        private float m_transitionEnd;

        private void Settle()
        {
            if (m_transitionTo != null && Time.time >= m_transitionEnd) { m_state = m_transitionTo; m_transitionTo = null; }
        }
        private AnimationClip Clip(string state)
        {
            if (state == null) return null;
            if (!m_clips.TryGetValue(state, out AnimationClip c) || !c) m_clips[state] = c = new AnimationClip { name = state };
            return c;
        }

        public void Play(string stateName) => Play(stateName, -1, 0f);
        /// <summary>
        /// Ignores layer and normalizedTime, unlike Unity.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) { m_state = stateName; m_transitionTo = null; }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration)
        {
            if (fixedTransitionDuration <= 0f) { Play(stateName); return; }
            m_transitionTo = stateName; m_transitionEnd = Time.time + fixedTransitionDuration;
        }
        public bool IsInTransition(int layerIndex) { Settle(); return m_transitionTo != null; }
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            Settle();
            // Ignores layerIndex and reports one clip named after the state, unlike Unity, which
            // reports the state's assigned clips.
            return m_state == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { m_Clip = Clip(m_state) } };
        }
    }
}
