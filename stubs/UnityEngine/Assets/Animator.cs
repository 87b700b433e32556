using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
    }

    /// <summary>Base for scripts on animator states; OnStateEnter is called when the state is entered.</summary>
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    /// <summary>
    /// Animator parameters kept in a dictionary (nothing is animated). A parameter exists once it was set;
    /// `parameters` lists them in the order they were first set. Getting a parameter never set gives 0/false.
    /// Triggers stay set (there are no transitions to consume them). Play records the state name (see currentStateName).
    /// Host API: AddStateMachineBehaviour(b) registers a behaviour; Play(state, ...) calls its OnStateEnter.
    /// </summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, AnimatorControllerParameter> m_Params = new Dictionary<string, AnimatorControllerParameter>();
        private readonly List<AnimatorControllerParameter> m_Order = new List<AnimatorControllerParameter>();
        private readonly Dictionary<string, float> m_Values = new Dictionary<string, float>();
        private readonly List<StateMachineBehaviour> m_Behaviours = new List<StateMachineBehaviour>();

        /// <summary>The state passed to the last Play call (null before any).</summary>
        public string currentStateName { get; private set; }

        public AnimatorControllerParameter[] parameters { get { return m_Order.ToArray(); } }

        private void Set(string name, float value, AnimatorControllerParameterType type)
        {
            AnimatorControllerParameter p;
            if (!m_Params.TryGetValue(name, out p))
            {
                p = new AnimatorControllerParameter { name = name, type = type };
                m_Params[name] = p;
                m_Order.Add(p);
            }
            m_Values[name] = value;
        }

        private float Get(string name)
        {
            float v;
            return m_Values.TryGetValue(name, out v) ? v : 0F;
        }

        public void SetBool(string name, bool value) { Set(name, value ? 1F : 0F, AnimatorControllerParameterType.Bool); }
        public bool GetBool(string name) { return Get(name) != 0F; }

        public void SetFloat(string name, float value) { Set(name, value, AnimatorControllerParameterType.Float); }
        public float GetFloat(string name) { return Get(name); }

        public void SetInteger(string name, int value) { Set(name, value, AnimatorControllerParameterType.Int); }
        public int GetInteger(string name) { return (int)Get(name); }

        public void SetTrigger(string name) { Set(name, 1F, AnimatorControllerParameterType.Trigger); }

        public void AddStateMachineBehaviour(StateMachineBehaviour behaviour)
        {
            if (!ReferenceEquals(behaviour, null)) m_Behaviours.Add(behaviour);
        }

        public void Play(string stateName, int layer, float normalizedTime)
        {
            currentStateName = stateName;
            foreach (StateMachineBehaviour b in m_Behaviours.ToArray())
                b.OnStateEnter(this, new AnimatorStateInfo(), layer < 0 ? 0 : layer);
        }
    }
}
