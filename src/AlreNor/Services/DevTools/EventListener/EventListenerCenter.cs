/*
 * Offers a lazily created shared instance that sends named events through EventDispatcher.
 * SubscribeUntilDestroy finds or adds a ComponentListenerRef on the owner GameObject and registers
 * the callback against it. SetValueAndForceNotify triggers the event with its value.
 */
using System;
using AlreNor.Services.DevTools.Event;
using UnityEngine;

namespace AlreNor.Services.DevTools.EventListener
{
    /// <summary>
    /// Named notifications on top of EventDispatcher; a subscription ends with its GameObject.
    /// </summary>
    public class EventListenerCenter
    {
        private static EventListenerCenter _default;

        public static EventListenerCenter Default
        {
            get { return _default ?? (_default = new EventListenerCenter()); }
        }

        public void SubscribeUntilDestroy<T>(string eventName, GameObject owner, Action<T> callback)
        {
            // Looking up the component first keeps one reference component per GameObject, so all
            // of that object's subscriptions share it.
            ComponentListenerRef listenerRef = owner.GetComponent<ComponentListenerRef>();
            if (listenerRef == null)
            {
                listenerRef = owner.AddComponent<ComponentListenerRef>();
            }
            EventDispatcher.Listen(listenerRef, eventName, callback);
        }

        public void SetValueAndForceNotify<T>(string eventName, T value)
        {
            EventDispatcher.Trigger(eventName, value);
        }
    }
}
