/*
 * Process-wide event bus keyed by event name. Listen wraps an action, optionally behind a filter,
 * in a Handler whose id comes from a static counter. Unlisten removes a handler by that id, and
 * Trigger calls the handlers in registration order. A handler whose listener reference is disposed
 * is dropped when its event next fires.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlreNor.Services.DevTools.Event {

  /// <summary>
  /// Untyped base, so Unlisten can read ids without knowing T.
  /// </summary>
  internal class HandlerId : IHandler {
    public Int32 Id;
    public readonly IListenerRef Listener;

    public HandlerId(IListenerRef listener, Int32 id) {
      this.Listener = listener;
      this.Id = id;
    }

    public Int32 GetId() {
      return Id;
    }
  }

  public class EventDispatcher {
    protected static Int32 _id = 0;
    /// <summary>
    /// Static, so every handler of every event lives in one table. Trigger casts each entry to
    /// Handler&lt;T&gt;, so every handler on a name must use the T passed to Trigger, or the cast
    /// throws.
    /// </summary>
    protected static readonly Dictionary<string, List<object>> _listener = new Dictionary<string, List<object>>();

    public static Int32 Listen<T>(IListenerRef listener, string eventName, Action<T> action,
      Func<T, Boolean> filter = null) {
      Action<T> callback = action;
      if (filter != null) {
        // The filter is checked on each trigger, and the action runs only when it returns true.
        callback = (T value) => {
          if (filter(value)) {
            action(value);
          }
        };
      }
      if (!_listener.ContainsKey(eventName)) {
        _listener.Add(eventName, new List<object>());
      }
      Handler<T> handler = new Handler<T>(listener, callback, GetId());
      _listener[eventName].Add(handler);
      return handler.Id;
    }

    /// <summary>
    /// Returns 1 when the handler is removed, -1 for an unknown event name and -2 when the id is
    /// not under that name. The name entry is dropped along with its last handler.
    /// </summary>
    public static Int32 Unlisten(string eventName, Int32 idHandler) {
      if (!_listener.ContainsKey(eventName)) {
        return -1;
      }
      for (int i = 0; i < _listener[eventName].Count; i++) {
        HandlerId currentHandler = (HandlerId)_listener[eventName][i];
        if (currentHandler.GetId() == idHandler) {
          _listener[eventName].RemoveAt(i);
          if (_listener[eventName].Count == 0) {
            _listener.Remove(eventName);
          }
          return 1;
        }
      }
      return -2;
    }

    public static void Trigger<T>(string eventName, T eventValue) {
      if (!_listener.ContainsKey(eventName)) {
        Debug.LogWarning(
          "Event " + eventName + " triggered but there is no body to listen... \n" +
          eventName + " is very sad");
        return;
      }
      List<object> handlers = _listener[eventName];
      for (int i = 0; i < handlers.Count; i++) {
        Handler<T> handler = (Handler<T>)handlers[i];
        if (handler.Listener.IsDisposed()) {
          // Stepping back before Remove makes the loop revisit the slot the next handler moves
          // into.
          i--;
          handlers.Remove(handler);
        }
        else {
          // Values that implement ICloneable are cloned for each handler, so one handler changing
          // its copy does not affect the next.
          T curVal = GetValue<T>(eventValue);
          handler.HandlerAction(curVal);
          // A handler that unlistened moved the next one to its place.
          if (i >= handlers.Count || handlers[i] != handler) {
            i--;
          }
        }
      }
    }

    private static Int32 GetId() {
      // Pre-increment, so the first id is 1.
      return ++_id;
    }

    private static T GetValue<T>(T baseValue) {
      if (baseValue is ICloneable) {
        ICloneable clonable = (ICloneable)baseValue;
        return (T)clonable.Clone();
      }
      return baseValue;
    }
  }

  internal class Handler<T> : HandlerId, IHandler {
    public readonly Action<T> HandlerAction;

    public Handler(IListenerRef listener, Action<T> action, Int32 id) : base(listener, id) {
      HandlerAction = action;
    }
  }

}
