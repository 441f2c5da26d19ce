/*
 * Declares IHandler, an interface with no members, so it only marks the types that implement it.
 */
namespace AlreNor.Services.DevTools.Event {

  public interface IHandler {
  }

}
