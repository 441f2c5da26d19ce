/*
 * Keeps an ordered list of steps, each either a float delay or an Action, and runs them in one
 * coroutine started through MainThreadExecutor. StopNow sets a flag that the coroutine checks
 * after each delay and before each action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlreNor.Tools.Unity;
using UnityEngine;

namespace AlreNor.Services.DevTools
{
    /// <summary>
    /// Delays and actions run in order by a coroutine.
    /// </summary>
    public class Sequence
    {
        /// <summary>
        /// Steps are stored as object so that delays and actions can share one ordered list.
        /// </summary>
        private readonly List<object> _steps = new List<object>();
        private bool _stopped;

        public static Sequence Create()
        {
            return new Sequence();
        }

        public static void Run(Action action, float delay)
        {
            Create().AddDelay(delay).AddAction(action).Run();
        }

        public Sequence AddDelay(float seconds)
        {
            _steps.Add(seconds);
            return this;
        }

        public Sequence AddAction(Action action)
        {
            _steps.Add(action);
            return this;
        }

        public void Run()
        {
            MainThreadExecutor.ExecuteCoroutine(RunCoroutine());
        }

        public void StopNow()
        {
            _stopped = true;
        }

        private IEnumerator RunCoroutine()
        {
            foreach (object step in _steps)
            {
                if (step is float)
                {
                    yield return new WaitForSeconds((float)step);
                }
                // The flag is checked after waiting, so a stop requested during a delay prevents
                // the actions that follow. An action that is already running still finishes.
                if (_stopped)
                {
                    yield break;
                }
                if (step is Action)
                {
                    ((Action)step)();
                }
            }
        }
    }
}
