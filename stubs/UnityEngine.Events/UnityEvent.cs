// Stand-in for the Unity engine's UnityEvent: listeners added at run time and invoked in order.
// Object.Instantiate gives a copy its own listener list.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        protected List<Delegate> Listeners = new List<Delegate>();

        public void RemoveAllListeners() => Listeners.Clear();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Listeners.Add(call);

        public void Invoke()
        {
            foreach (Delegate listener in Listeners.ToArray())
            {
                ((UnityAction)listener)();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate listener in Listeners.ToArray())
            {
                ((UnityAction<T0>)listener)(arg0);
            }
        }
    }
}
