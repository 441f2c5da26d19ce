/*
 * Disposal flag for a listener. Dispose(true) calls the overridable OnDispose if the flag is not
 * yet set, then sets it; Dispose(false) clears the flag instead. The finalizer disposes too.
 */
using System;

namespace AlreNor.Services.DevTools.Event {

  public class ListenerRef : IListenerRef {
    private Boolean disposed = false;

    public Boolean IsDisposed() {
      return disposed;
    }

    public void Dispose(Boolean disposing) {
      if (!disposing) {
        disposed = false;
        return;
      }
      if (disposed) {
        return;
      }
      if (disposing) {
        OnDispose();
      }
      disposed = true;
    }

    public void Dispose() {
      Dispose(true);
      // Disposal has already run, so the finalizer is skipped.
      GC.SuppressFinalize(this);
    }

    public virtual void OnDispose() {
    }

    ~ListenerRef() {
      Dispose();
    }
  }

}
