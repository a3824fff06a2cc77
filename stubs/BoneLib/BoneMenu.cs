// Small working replacement for BoneLib's BoneMenu: pages of elements. Using an element as a player would
// (Use) calls its callback; setting Value from code does not.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }

        public string ElementName { get; }
        public Color ElementColor { get; }

        // Press, toggle, move to the next value, or step by this many increments.
        public abstract void Use(int steps);
    }

    public class Page : Element
    {
        public Page(string name, Color color) : base(name, color) { }

        public static Page Root { get; set; } = new Page("Root", Color.white);

        public List<Element> Elements { get; } = new List<Element>();

        /// <summary>
        /// Using a page does nothing here. In BoneMenu, it opens the page.
        /// </summary>
        public override void Use(int steps) { }

        private T Add<T>(T element) where T : Element { Elements.Add(element); return element; }

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));
        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            => Add(new FloatElement(name, color, value, increment, min, max, callback));
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;

        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }

        public override void Use(int steps) => _callback?.Invoke();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }

        public bool Value { get; set; }

        public override void Use(int steps) { Value = !Value; _callback?.Invoke(Value); }
    }

    public class EnumElement : Element
    {
        private readonly Action<Enum> _callback;

        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; _callback = callback; }

        public Enum Value { get; set; }

        // Moves to the next value of the enum, back to the first after the last.
        public override void Use(int steps)
        {
            Array values = Enum.GetValues(Value.GetType());
            Value = (Enum)values.GetValue((Array.IndexOf(values, Value) + 1) % values.Length);
            _callback?.Invoke(Value);
        }
    }

    public class FloatElement : Element
    {
        private readonly Action<float> _callback;

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value; Increment = increment; Min = min; Max = max; _callback = callback;
        }

        public float Value { get; set; }
        public float Increment { get; }
        public float Min { get; }
        public float Max { get; }

        public override void Use(int steps)
        {
            Value = Mathf.Clamp(Value + steps * Increment, Min, Max);
            _callback?.Invoke(Value);
        }
    }
}
