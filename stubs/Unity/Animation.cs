// Stand-in for UnityEngine's Animator and AnimationClip: state names and parameters only; Play switches the current clip at once.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; }
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;
        public AnimationClip clip => m_Clip;
        public float weight => 1f;
    }

    public struct AnimatorStateInfo
    {
        internal string m_Name;
        internal float m_Normalized;
        public bool IsName(string name) => m_Name == name;
        public int shortNameHash => Animator.StringToHash(m_Name ?? "");
        public int fullPathHash => shortNameHash;
        public float normalizedTime => m_Normalized;
        public float length => 1f;
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
        private readonly Dictionary<string, AnimationClip> m_clips = new Dictionary<string, AnimationClip>();
        private string m_state;
        private string m_transitionTo;
        private float m_transitionEnd, m_stateStart;

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public Object runtimeAnimatorController { get; set; }

        public static int StringToHash(string name) { unchecked { int h = 23; foreach (char c in name) h = h * 31 + c; return h; } }

        private void Settle()
        {
            if (m_transitionTo != null && Time.time >= m_transitionEnd) { m_state = m_transitionTo; m_transitionTo = null; m_stateStart = Time.time; }
        }
        private AnimationClip Clip(string state)
        {
            if (state == null) return null;
            if (!m_clips.TryGetValue(state, out AnimationClip c) || !c) m_clips[state] = c = new AnimationClip { name = state };
            return c;
        }

        public void Play(string stateName) => Play(stateName, -1, 0f);
        public void Play(string stateName, int layer) => Play(stateName, layer, 0f);
        public void Play(string stateName, int layer, float normalizedTime) { m_state = stateName; m_transitionTo = null; m_stateStart = Time.time; }
        public void CrossFade(string stateName, float normalizedTransitionDuration) => CrossFadeInFixedTime(stateName, normalizedTransitionDuration);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration)
        {
            if (fixedTransitionDuration <= 0f) { Play(stateName); return; }
            m_transitionTo = stateName; m_transitionEnd = Time.time + fixedTransitionDuration;
        }
        public bool IsInTransition(int layerIndex) { Settle(); return m_transitionTo != null; }
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            Settle();
            return m_state == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { m_Clip = Clip(m_state) } };
        }
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex)
        {
            Settle();
            return m_transitionTo == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { m_Clip = Clip(m_transitionTo) } };
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { Settle(); return new AnimatorStateInfo { m_Name = m_state, m_Normalized = Time.time - m_stateStart }; }

        private T Get<T>(string name) => m_params.TryGetValue(name, out object v) && v is T t ? t : default;
        public void SetBool(string name, bool value) => m_params[name] = value;
        public bool GetBool(string name) => Get<bool>(name);
        public void SetFloat(string name, float value) => m_params[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetInteger(string name, int value) => m_params[name] = value;
        public int GetInteger(string name) => Get<int>(name);
        public void SetTrigger(string name) => m_params[name] = true;
        public void ResetTrigger(string name) => m_params[name] = false;
        public void Update(float deltaTime) { }
        public void Rebind() { m_params.Clear(); m_state = null; m_transitionTo = null; }
    }
}
