using UnityEngine;
using System;
using System.Collections.Generic;
using AlreNor.Tools.Extensions;

namespace AlreNor.Services.DevTools.StateMachine
{
    /// <summary>
    /// This class is used to manage state machine, it handles <see cref="State"/> instances
    /// </summary>
    /// <remarks>
    /// When a new <see cref="State"/> is pushed via <see cref="StateManager.SetState(string, bool)"/>,
    /// the active one is replaced by the new one and the new one is added over the other states
    /// because he has higher priority. You can use <see cref="StateManager.SetToPreviousState"/> to get the previous state.
    /// </remarks>
    public class StateManager
    {
        private readonly Dictionary<string, State> _states;
        private readonly List<State> _statesStack;
        private readonly Dictionary<string, object> _sharedData;
        private State _activeState;

        public StateManager()
        {
            _states = new Dictionary<string, State>();
            _statesStack = new List<State>();
            _sharedData = new Dictionary<string, object>();
        }

        /// <summary>
        /// Indicates if we have a state to go back to, means we will not be empty
        /// </summary>
        public bool CanGoBack
        {
            get
            {
                return _statesStack.Count > 1;
            }
        }

        /// <summary>
        /// Indicates if an active state has been set to the <see cref="StateManager"/>
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return _activeState != null;
            }
        }

        /// <summary>
        /// Calls the OnDraw event for the current state
        /// </summary>
        public void OnDraw()
        {
            if (_activeState == null)
                return;

            _activeState.OnDraw();
        }

        /// <summary>
        /// Registers a new <see cref="State"/> to the <see cref="StateManager"/>
        /// </summary>
        /// <param name="key">Key of the new state, should be something quick to call, we advise for a non typed key</param>
        /// <param name="newState">The new state to add, it must inherit from <see cref="State"/></param>
        public void RegisterState(string key, State newState)
        {
            _states.Add(key, newState);
        }

        /// <summary>
        /// Tells the <see cref="StateManager"/> to switch to another state.
        /// It calls <see cref="StateManager.SetState(State, bool)"/> internally after getting your <see cref="State"/> instance from key parameter.
        /// </summary>
        /// <param name="stateKey">Key of the state registered with <see cref="StateManager.RegisterState(string, State)"/></param>
        /// <param name="clearStack">Indicates if the whole state stack should be cleared. <remarks>If you set this flag to true you will not be able to use <see cref="StateManager.SetToPreviousState"/></remarks></param>
        /// <returns></returns>
        public bool SetState(string stateKey, bool clearStack = false)
        {
            if (!_states.ContainsKey(stateKey))
                throw new Exception("State " + stateKey + " not found");

            return SetState(_states[stateKey], clearStack);
        }

        /// <summary>
        /// Tells the <see cref="StateManager"/> to switch to another state.
        /// </summary>
        /// <param name="newState">The state to activate</param>
        /// <param name="clearStack">Indicates if the whole state stack should be cleared. <remarks>If you set this flag to true you will not be able to use <see cref="StateManager.SetToPreviousState"/></remarks></param>
        /// <returns></returns>
        public bool SetState(State newState, bool clearStack = false)
        {
            if (_activeState == newState)
                return false;

            _activeState = newState;

            if (clearStack)
                _statesStack.Clear();

            _statesStack.Add(newState);

            newState.Initialize();

            return true;
        }

        /// <summary>
        /// Tells the <see cref="StateManager"/> to switch to the previous state.
        /// It follows the current <see cref="_statesStack"/> order. The last activated state is added to the top of this order.
        /// </summary>
        /// <returns></returns>
        public bool SetToPreviousState()
        {
            if (!CanGoBack)
                return false;

            var newState = _statesStack[_statesStack.Count - 2];
            _statesStack.RemoveAt(_statesStack.Count - 1);
            _statesStack.RemoveAt(_statesStack.Count - 1);

            SetState(newState);

            return true;
        }

        /// <summary>
        /// Tells if the given key is the active state's key
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public bool IsState(string state)
        {
            return _activeState == _states[state];
        }

        /// <summary>
        /// Stores a shared data between <see cref="StateManager"/> and its states
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        public void StoreData(string key, object data)
        {
            _sharedData[key] = data;
        }

        public void RemoveData(string key)
        {
            _sharedData.Remove(key);
        }

        /// <summary>
        /// Gets the shared data between <see cref="StateManager"/> and its states
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object GetData(string key)
        {
            return _sharedData.ContainsKey(key) ? _sharedData[key] : null;
        }

        public string[] GetDataKeys()
        {
            var keys = new string[] { };
            var message = "DataKeys : ";
            foreach (string k in _sharedData.Keys)
            {
                message += " " + k;
                keys = keys.Add(k);
            }
            Debug.Log(message);

            return keys;
        }
    }
}
