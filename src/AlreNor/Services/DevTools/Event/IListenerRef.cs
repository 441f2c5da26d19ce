/*
 * Declares a listener reference that reports whether it has been disposed.
 */
using System;

namespace AlreNor.Services.DevTools.Event {

  public interface IListenerRef {
    Boolean IsDisposed();
  }

}
