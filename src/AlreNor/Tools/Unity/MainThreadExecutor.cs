/*
 * Lets any thread hand work to the main thread. Actions go into a locked static queue that the
 * single executor component drains in its Update, and coroutines start either directly or through
 * that queue. The component is created on first need, on the main thread, and kept across scene
 * loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace AlreNor.Tools.Unity
{
    /// <summary>
    /// Runs coroutines and queued actions on the main thread. The component is made on first use.
    /// </summary>
    public class MainThreadExecutor : MonoBehaviour
    {
        #region variables

        private static readonly Queue<Action> ACTIONS = new Queue<Action>();
        /// <summary>
        /// Set by the first thread to touch the class, then reset by each Update. IsMainThread is
        /// therefore reliable only once the class was first used from the main thread or an Update
        /// has run.
        /// </summary>
        private static Thread _mainThread = Thread.CurrentThread;
        private static MainThreadExecutor _instance;
        #endregion

        #region public methods

        /// <summary>
        /// True when called from the thread that runs the frames.
        /// </summary>
        public static bool IsMainThread
        {
            get { return _mainThread == Thread.CurrentThread; }
        }

        public static void ExecuteCoroutine(IEnumerator coroutine)
        {
            if (IsMainThread)
            {
                GetInstance().StartCoroutine(coroutine);
            }
            else
            {
                ExecuteInUpdate(() => GetInstance().StartCoroutine(coroutine));
            }
        }

        /// <summary>
        /// Queues the action for the next Update of the executor.
        /// </summary>
        public static void ExecuteInUpdate(Action action)
        {
            lock (ACTIONS)
            {
                ACTIONS.Enqueue(action);
            }
            // The GameObject can only be created on the main thread, so actions queued from other
            // threads run only once some main-thread call has created the executor.
            if (IsMainThread)
            {
                GetInstance();
            }
        }
        #endregion

        #region private methods

        private static MainThreadExecutor GetInstance()
        {
            if (_instance == null)
            {
                GameObject executor = new GameObject("MainThreadExecutor");
                DontDestroyOnLoad(executor);
                _instance = executor.AddComponent<MainThreadExecutor>();
            }
            return _instance;
        }

        private void Update()
        {
            _mainThread = Thread.CurrentThread;
            while (true)
            {
                Action action;
                lock (ACTIONS)
                {
                    if (ACTIONS.Count == 0)
                    {
                        return;
                    }
                    action = ACTIONS.Dequeue();
                }
                // The action runs outside the lock, so it may queue more actions, which this loop
                // also runs in the same frame.
                action();
            }
        }
        #endregion
    }
}
