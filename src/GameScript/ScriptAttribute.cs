/*
 * Defines a repeatable method attribute that stores an expected parameter type and an optional
 * required text parameter type, plus an empty abstract base with a protected constructor.
 */
using System;

namespace GameScript
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ScriptAttribute : Attribute
    {
        public Type parameterExpected;
        public Type requiredTextParameter;

        public ScriptAttribute(Type parameterExpected, Type requiredTextParameter = null)
        {
            this.parameterExpected = parameterExpected;
            this.requiredTextParameter = requiredTextParameter;
        }
    }

    public abstract class ScriptBase
    {
        protected ScriptBase()
        {
        }
    }
}
