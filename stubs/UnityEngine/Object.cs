// Stand-in for the Unity engine's UnityEngine.Object: instance ids, names, destroyed objects that
// compare equal to null, Instantiate, Destroy, DestroyImmediate and DontDestroyOnLoad.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private int _instanceId = ++_nextInstanceId;
        private string _name = "";

        internal bool IsDestroyed { get; set; }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public int GetInstanceID() => _instanceId;

        public override string ToString() => IsDestroyed ? "null" : $"{name} ({GetType().Name})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDestroyed;

        public override int GetHashCode() => _instanceId;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.IsDestroyed;
            bool yNull = ReferenceEquals(y, null) || y.IsDestroyed;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.IsDestroyed;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject source = original is Component component ? component.gameObject : original as GameObject;
            if (source == null)
            {
                // Here a copy of anything that is neither a GameObject nor a component keeps the
                // original's name unchanged, unlike Unity, which appends "(Clone)" to the name of
                // every instantiated object.
                var copy = (T)RuntimeHelpers.GetUninitializedObject(original.GetType());
                CopyFields(original, copy, new Dictionary<object, object>());
                copy._instanceId = ++_nextInstanceId;
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(source, map);
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
            {
                CopyFields(pair.Key, pair.Value, map);
            }

            foreach (KeyValuePair<object, object> pair in map)
            {
                if (pair.Value is not Object copy)
                {
                    continue;
                }

                copy._instanceId = ++_nextInstanceId;
                copy.IsDestroyed = false;
                if (copy is GameObject gameObject)
                {
                    gameObject.Scene = SceneManagement.SceneManager.GetActiveScene();
                    Engine.Register(gameObject);
                }
                else if (copy is MonoBehaviour behaviour)
                {
                    behaviour.ResetLifecycle();
                }
            }

            clone.transform.ClearParent();
            clone.name = source.name + "(Clone)";
            if (parent != null)
            {
                clone.transform.SetParent(parent, worldPositionStays);
            }

            clone.Activate();
            return original is Component ? (T)map[original] : (T)(Object)clone;
        }

        public static void Destroy(Object obj)
        {
            if (obj)
            {
                Engine.QueueDestroy(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj)
            {
                return;
            }

            switch (obj)
            {
                case GameObject gameObject:
                    gameObject.DestroyTree();
                    break;
                case Component component:
                    component.gameObject.RemoveComponent(component);
                    break;
                default:
                    obj.IsDestroyed = true;
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target is Component component ? component.gameObject : target as GameObject;
            if (gameObject != null)
            {
                gameObject.transform.root.gameObject.Scene = SceneManagement.SceneManager.DontDestroyOnLoadScene;
            }
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var clone = (GameObject)RuntimeHelpers.GetUninitializedObject(typeof(GameObject));
            map[source] = clone;
            foreach (Component component in source.Components)
            {
                map[component] = RuntimeHelpers.GetUninitializedObject(component.GetType());
            }

            foreach (Transform child in source.transform.Children)
            {
                CloneTree(child.gameObject, map);
            }

            return clone;
        }

        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (Type type = source.GetType(); type != null; type = type.BaseType)
            {
                // Every instance field of each class up the inheritance chain is copied, private
                // and unserialized fields included, whereas Unity's Instantiate carries over only
                // serialized fields.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, CloneValue(field.GetValue(source), map));
                }
            }
        }

        /// <summary>
        /// References inside the copied hierarchy point at their copies; events, lists and
        /// serializable values become the copy's own; everything else is shared as in the engine.
        /// </summary>
        private static object CloneValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate || value.GetType().IsPrimitive || value.GetType().IsEnum)
            {
                return value;
            }

            if (map.TryGetValue(value, out object mapped))
            {
                return mapped;
            }

            if (value is Object)
            {
                return value;
            }

            Type type = value.GetType();
            if (type.IsValueType)
            {
                object boxed = RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, boxed, map);
                return boxed;
            }

            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    copy.Add(CloneValue(item, map));
                }

                return copy;
            }

            if (value is UnityEventBase || type.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }

            return value;
        }
    }
}
