// Stands in for PlayMaker's variables (HutongGames.PlayMaker.FsmVariables, NamedVariable and FsmEnum/FsmInt/FsmFloat/FsmBool/FsmString/FsmGameObject/FsmObject).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    /// <summary>A variable with a name, held by an <see cref="FsmVariables"/> store.</summary>
    public abstract class NamedVariable
    {
        public string Name { get; set; }

        protected NamedVariable()
        {
        }

        protected NamedVariable(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// An enum variable. Until a value is stored it answers member 0 of <see cref="EnumType"/>
    /// (the empty enum <see cref="None"/> by default); storing a value sets EnumType to its type.
    /// </summary>
    public class FsmEnum : NamedVariable
    {
        /// <summary>The enum type of a variable that has no type yet.</summary>
        public enum None
        {
        }

        private Type enumType = typeof(None);
        private Enum current;

        public FsmEnum()
        {
        }

        public FsmEnum(string name) : base(name)
        {
        }

        public Type EnumType
        {
            get { return enumType; }
            set
            {
                Type type = value ?? typeof(None);
                if (!type.IsEnum)
                {
                    throw new ArgumentException(type + " is not an enum type");
                }
                enumType = type;
                if (current != null && current.GetType() != enumType)
                {
                    current = null;
                }
            }
        }

        public Enum Value
        {
            get
            {
                if (current == null)
                {
                    current = (Enum)Enum.ToObject(enumType, 0);
                }
                return current;
            }
            set
            {
                current = value;
                if (value != null)
                {
                    enumType = value.GetType();
                }
            }
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public class FsmInt : NamedVariable
    {
        public FsmInt() { }
        public FsmInt(string name) : base(name) { }
        public int Value { get; set; }
        public override string ToString() { return Value.ToString(); }
    }

    public class FsmFloat : NamedVariable
    {
        public FsmFloat() { }
        public FsmFloat(string name) : base(name) { }
        public float Value { get; set; }
        public override string ToString() { return Value.ToString(); }
    }

    public class FsmBool : NamedVariable
    {
        public FsmBool() { }
        public FsmBool(string name) : base(name) { }
        public bool Value { get; set; }
        public override string ToString() { return Value.ToString(); }
    }

    public class FsmString : NamedVariable
    {
        public FsmString() { }
        public FsmString(string name) : base(name) { }
        private string current = string.Empty;
        /// <summary>Never null: storing null stores the empty string.</summary>
        public string Value { get { return current; } set { current = value ?? string.Empty; } }
        public override string ToString() { return Value; }
    }

    public class FsmGameObject : NamedVariable
    {
        public FsmGameObject() { }
        public FsmGameObject(string name) : base(name) { }
        public GameObject Value { get; set; }
        public override string ToString() { return ReferenceEquals(Value, null) ? "None" : Value.ToString(); }
    }

    public class FsmObject : NamedVariable
    {
        public FsmObject() { }
        public FsmObject(string name) : base(name) { }
        public UnityEngine.Object Value { get; set; }
        public override string ToString() { return ReferenceEquals(Value, null) ? "None" : Value.ToString(); }
    }

    /// <summary>
    /// A store of named variables: each FSM has one (<see cref="Fsm.Variables"/>) and there is one
    /// global store (<see cref="GlobalVariables"/>). Every GetFsmX/FindFsmX answers the live
    /// variable of that name and type, creating it on the first request, so a value written
    /// through one reference is seen through every other. Names are separate per type.
    /// </summary>
    public class FsmVariables
    {
        private static readonly FsmVariables globalVariables = new FsmVariables();

        private readonly Dictionary<Type, Dictionary<string, NamedVariable>> variables = new Dictionary<Type, Dictionary<string, NamedVariable>>();

        /// <summary>PlayMaker's global variables, shared by all FSMs.</summary>
        public static FsmVariables GlobalVariables
        {
            get { return globalVariables; }
        }

        public FsmEnum GetFsmEnum(string name) { return Get<FsmEnum>(name); }
        public FsmInt GetFsmInt(string name) { return Get<FsmInt>(name); }
        public FsmFloat GetFsmFloat(string name) { return Get<FsmFloat>(name); }
        public FsmBool GetFsmBool(string name) { return Get<FsmBool>(name); }
        public FsmString GetFsmString(string name) { return Get<FsmString>(name); }
        public FsmGameObject GetFsmGameObject(string name) { return Get<FsmGameObject>(name); }
        public FsmObject GetFsmObject(string name) { return Get<FsmObject>(name); }

        public FsmEnum FindFsmEnum(string name) { return Get<FsmEnum>(name); }
        public FsmInt FindFsmInt(string name) { return Get<FsmInt>(name); }
        public FsmFloat FindFsmFloat(string name) { return Get<FsmFloat>(name); }
        public FsmBool FindFsmBool(string name) { return Get<FsmBool>(name); }
        public FsmString FindFsmString(string name) { return Get<FsmString>(name); }
        public FsmGameObject FindFsmGameObject(string name) { return Get<FsmGameObject>(name); }
        public FsmObject FindFsmObject(string name) { return Get<FsmObject>(name); }

        private T Get<T>(string name) where T : NamedVariable, new()
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            lock (variables)
            {
                Dictionary<string, NamedVariable> ofType;
                if (!variables.TryGetValue(typeof(T), out ofType))
                {
                    ofType = new Dictionary<string, NamedVariable>();
                    variables[typeof(T)] = ofType;
                }
                NamedVariable variable;
                if (!ofType.TryGetValue(name, out variable))
                {
                    variable = new T { Name = name };
                    ofType[name] = variable;
                }
                return (T)variable;
            }
        }
    }
}
