// Stand-in for BoneLib: Player (the rig, head and hands, which the host sets) and BoneMenu's
// pages of elements, which keep their names, values and callbacks so that the host can list
// them and press one as the player would.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head { get; set; }
        public static Hand RightHand { get; set; }
        public static Hand LeftHand { get; set; }
        public static bool HandsExist => RightHand != null && LeftHand != null;

        public static GameObject GetObjectInHand(Hand hand)
        {
            return hand == null ? null : hand.attachedObject;
        }
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        /// <summary>
        /// The colour is dropped, whereas BoneLib's elements keep it for drawing.
        /// </summary>
        public Element(string name, Color color)
        {
            ElementName = name;
        }

        public string ElementName { get; }
    }

    public class Page : Element
    {
        public Page(string name, Color color) : base(name, color) { }

        public static Page Root { get; } = new Page("BoneMenu", Color.white);
        public List<Element> Elements { get; } = new List<Element>(); // in the order they were made

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        /// <summary>
        /// maxElements and createLink are ignored, so every element goes on this one page, with no
        /// split into sub-pages and no link.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            return Add(new Page(name, color));
        }

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback)
        {
            return Add(new BoolElement(name, color) { Value = startingValue, Callback = callback });
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, color) { Callback = callback });
        }

        /// <summary>
        /// increment is ignored; in BoneLib it is the step the slider moves by.
        /// </summary>
        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback)
        {
            return Add(new FloatElement(name, color) { Value = startingValue, MinValue = minValue, MaxValue = maxValue, Callback = callback });
        }
    }

    public class BoolElement : Element
    {
        public BoolElement(string name, Color color) : base(name, color) { }

        public bool Value { get; set; }
        public Action<bool> Callback { get; set; }
    }

    public class FunctionElement : Element
    {
        public FunctionElement(string name, Color color) : base(name, color) { }

        public Action Callback { get; set; }
    }

    public class FloatElement : Element
    {
        public FloatElement(string name, Color color) : base(name, color) { }

        public float Value { get; set; }
        public float MinValue { get; set; }
        public float MaxValue { get; set; }
        public Action<float> Callback { get; set; }
    }
}
