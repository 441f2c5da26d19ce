/*
 * Unity component form of a listener reference. It wraps a ListenerRef, runs the optional
 * OnDisposeMethod callback before the wrapped reference is marked disposed, and disposes itself
 * when the GameObject is destroyed.
 */
using System;
using UnityEngine;

namespace AlreNor.Services.DevTools.Event {

  public class ComponentListenerRef : MonoBehaviour, IListenerRef {
    private ListenerRef _listenerRef;
    public Action OnDisposeMethod;

    public ComponentListenerRef() {
      _listenerRef = new ListenerRef();
    }

    public void Dispose() {
      if (!IsDisposed()) {
        OnDispose();
      }
      _listenerRef.Dispose();
    }

    public Boolean IsDisposed() {
      return _listenerRef.IsDisposed();
    }

    public void Dispose(Boolean disposing) {
      if (disposing && !IsDisposed()) {
        OnDispose();
      }
      _listenerRef.Dispose(disposing);
    }

    public void OnDispose() {
      if (OnDisposeMethod != null) {
        OnDisposeMethod();
      }
    }

    /// <summary>
    /// After destruction, IsDisposed is true, so EventDispatcher.Trigger drops this listener's
    /// handlers the next time their event fires.
    /// </summary>
    private void OnDestroy() {
      Dispose();
    }
  }

}
